/*
 * Shows dialogs inside the single main window by passing view models to
 * SingleWindowApplicationMainWindowVm. ShowMessage fills a new message box view model, waits for
 * the dialog and returns its stored result. ShowErrorDialogAsync sends that call through the UI
 * dispatcher.
 */
using Avalonia.Threading;
using Solsarel.Core;
using Solsarel.Core.Dialog;

namespace Solsarel.Gui.Avalonia.SingleWindowApplication;

public class AvaloniaMainWindowDialogService : IDialogService
{
    private readonly IFactory<MessageBoxDialogVm> _messageBoxVmFactory;
    /// <summary>
    /// This is set after construction; ShowDialogAsync throws until it has been assigned.
    /// </summary>
    public SingleWindowApplicationMainWindowVm MainWindowVm { get; set; } = null!;

    public AvaloniaMainWindowDialogService(IFactory<MessageBoxDialogVm> messageBoxVmFactory)
    {
        _messageBoxVmFactory = messageBoxVmFactory;
    }

    public async Task ShowDialogAsync(DialogViewModelBase viewModel)
    {
        if (MainWindowVm == null)
        {
            throw new Exception("BUG: MainWindowVm must be assigned before calling " +
                                $"{nameof(ShowDialogAsync)}");
        }
        await MainWindowVm.ShowDialog(viewModel);
    }

    public async Task<MessageBoxDialogResult> ShowMessage(string title, string message, string okayText = "Okay", 
        string cancelText = "Cancel", bool cancelVisible = false)
    {
        var msgBoxVm = _messageBoxVmFactory.Create();
        msgBoxVm.Title = title;
        msgBoxVm.Message = message;
        msgBoxVm.OkayText = okayText;
        msgBoxVm.CancelText = cancelText;
        msgBoxVm.CancelVisible = cancelVisible;
        await ShowDialogAsync(msgBoxVm);
        // Result is read only after the awaited dialog completes, so it holds the user's choice.
        return msgBoxVm.Result;
    }

    /// <summary>
    /// A message with only the okay button. It may be called from any thread; the dialog is shown
    /// on the UI thread.
    /// </summary>
    public Task ShowErrorDialogAsync(string title, string message)
    {
        return Dispatcher.UIThread.InvokeAsync(() => ShowMessage(title, message));
    }
}
