/*
 * Code-behind of the MessageBoxDialogVm view; IViewFor gets it registered with ViewLocator.
 */
using Avalonia.Controls;
using Solsarel.Core.Dialog;

namespace Solsarel.Gui.Avalonia.Views;

public partial class MessageBoxDialogView : UserControl, IViewFor<MessageBoxDialogVm>
{
    public MessageBoxDialogView()
    {
        InitializeComponent();
    }
}
