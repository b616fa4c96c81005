/*
 * Avalonia view for the die-set stock parameters edit dialog's view model.
 */
using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels.Dialogs;

namespace Solsarel.M50.Desktop.Views.Dialogs;

public partial class DieSetStockParametersEditDialogView : UserControl, IViewFor<DieSetStockParametersEditDialogVm>
{
    public DieSetStockParametersEditDialogView()
    {
        // Builds the controls declared in the paired XAML; without it the view stays empty.
        InitializeComponent();
    }
}
