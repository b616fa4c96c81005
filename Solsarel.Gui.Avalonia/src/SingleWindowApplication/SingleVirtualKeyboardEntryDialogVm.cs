/*
 * Backs a dialog that collects one text value through a titled text box with a standard virtual
 * keyboard. Text, password mode and mask character all pass through to the wrapped entry view
 * model. Closing the keyboard or running either command records Okay or Cancel, then closes the
 * dialog.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core.Dialog;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.Gui.Avalonia.VirtualKeyboard;

namespace Solsarel.Gui.Avalonia.SingleWindowApplication;

public partial class SingleVirtualKeyboardEntryDialogVm : DialogViewModelBase
{
    public MessageBoxDialogResult Result { get; private set; }

    public string EntryText
    {
        // A null entry value reads as an empty string, so callers never receive null.
        get => EntryVm.Value ?? string.Empty;
        set => EntryVm.Value = value;
    }

    public TitledTextBoxEntryVm EntryVm { get; init; }

    public bool IsPassword
    {
        get => EntryVm.IsPassword;
        set => EntryVm.IsPassword = value;
    }

    public char PasswordChar
    {
        get => EntryVm.PasswordChar;
        set => EntryVm.PasswordChar = value;
    }

    public SingleVirtualKeyboardEntryDialogVm()
    {
        EntryVm = new()
        {
            Title = "Value",
            VirtualKeyboardTag = new()
            {
                KeyboardType = VirtualKeyboardType.Standard,
                KeyboardClosed = KeyboardClosed
            }
        };
    }

    private void KeyboardClosed(VirtualKeyboardCloseType closeType)
    {
        // Only Okay confirms; every other close type is treated as cancel.
        switch (closeType)
        {
            case VirtualKeyboardCloseType.Okay:
                OkaySelected();
                break;
            
            default:
                CancelSelected();
                break;
        }
    }

    [RelayCommand]
    private void OkaySelected()
    {
        // Result is set before CloseDialog, so anything reacting to the close sees the final
        // choice.
        Result = MessageBoxDialogResult.Okay;
        CloseDialog();
    }
    
    [RelayCommand]
    private void CancelSelected()
    {
        Result = MessageBoxDialogResult.Cancel;
        CloseDialog();
    }
}
