/*
 * Avalonia user control that serves as the view for a SelectionDialogVm, loading its markup on
 * construction.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Solsarel.Core.Dialog;
using Solsarel.Gui.Avalonia;
using Solsarel.Gui.Avalonia.Views;

namespace Solsarel.M50.Desktop.Views.Dialogs;

public partial class SelectionDialogView : UserControl, IViewFor<SelectionDialogVm>
{
    public SelectionDialogView()
    {
        InitializeComponent();
    }
}
