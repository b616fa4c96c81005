/*
 * Pointer presses on the material and material-profile areas of the stock selection dialog are
 * passed on to the matching async commands of the dialog's view model.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels.Dialogs;

namespace Solsarel.M50.Desktop.Views.Dialogs;

public partial class StockSelectionDialogView : UserControl, IViewFor<StockSelectionDialogVm>
{
    public StockSelectionDialogView()
    {
        InitializeComponent();
    }

    private async void MaterialGroup_OnPointerPressed(object sender, PointerPressedEventArgs e)
    {
        // Presses do nothing until the DataContext holds a StockSelectionDialogVm.
        if (DataContext is StockSelectionDialogVm viewModel)
        {
            try
            {
                // The command gets a null parameter, so the view model decides what is selected.
                await viewModel.SelectMaterialCommand.ExecuteAsync(null);
            }
            catch
            {
            }
        }
    }

    private async void MaterialProfileGroup_OnPointerPressed(object sender, PointerPressedEventArgs e)
    {
        if (DataContext is StockSelectionDialogVm viewModel)
        {
            try
            {
                // This works like the material handler but runs the profile command.
                await viewModel.SelectMaterialProfileCommand.ExecuteAsync(null);
            }
            catch
            {
            }
        }
    }
}
