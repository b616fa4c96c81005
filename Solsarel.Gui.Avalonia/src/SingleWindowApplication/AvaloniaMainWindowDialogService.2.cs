/*
 * Shows dialogs by handing view models to the single-window main window VM, which must be assigned
 * after construction; ShowMessage builds a message box VM and returns its result once the dialog
 * completes.
 */
using System;
using System.Threading.Tasks;
using Solsarel.Core;
using Solsarel.Core.Dialog;

namespace Solsarel.Gui.Avalonia.SingleWindowApplication;

public class AvaloniaMainWindowDialogService : IDialogService
{
    public SingleWindowApplicationMainWindowVm MainWindowVm { get; set; } = null!;
    private readonly IFactory<MessageBoxDialogVm> _messageBoxVmFactory;
    
    public AvaloniaMainWindowDialogService(IFactory<MessageBoxDialogVm> messageBoxVmFactory)
    {
        _messageBoxVmFactory = messageBoxVmFactory;
    }
    
    public async Task ShowDialogAsync(DialogViewModelBase viewModel)
    {
        // The property starts as null!, so a caller that never assigned it is caught here instead
        // of failing deeper.
        if (MainWindowVm is null)
        {
            throw new Exception("BUG: MainWindowVm must be assigned before calling ShowDialogAsync");
        }
        
        await MainWindowVm.ShowDialog(viewModel);
    }
    
    public async Task<MessageBoxDialogResult> ShowMessage(string title, string message, string okayText = "Okay", string cancelText = "Cancel", bool cancelVisible = false)
    {
        var msgBoxVm = _messageBoxVmFactory.Create();
        msgBoxVm.Title = title;
        msgBoxVm.Message = message;
        msgBoxVm.OkayText = okayText;
        msgBoxVm.CancelText = cancelText;
        msgBoxVm.CancelVisible = cancelVisible;

        await ShowDialogAsync(msgBoxVm);

        // Read only after the dialog's task completes, so it holds whatever the message box VM
        // recorded by then.
        return msgBoxVm.Result;
    }
}
