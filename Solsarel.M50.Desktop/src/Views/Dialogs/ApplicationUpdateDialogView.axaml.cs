/*
 * Avalonia user control that is the view for ApplicationUpdateDialogVm, declared through IViewFor.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Solsarel.Gui.Avalonia.Views;

namespace Solsarel.M50.Desktop.Views.Dialogs;

public partial class ApplicationUpdateDialogView : UserControl, IViewFor<ViewModels.Dialogs.ApplicationUpdateDialogVm>
{
    /// <summary>
    /// InitializeComponent loads the paired AXAML markup; without it the control shows nothing.
    /// </summary>
    public ApplicationUpdateDialogView() => InitializeComponent();

}
