/*
 * Avalonia control for a die-set filter view model; pressing the favorite grid flips the model's
 * favorite-only flag.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels.Bender;

namespace Solsarel.M50.Desktop.Views;

public partial class DieSetSelectionFilterView : UserControl, IViewFor<DieSetSelectionFilterVm>
{
    public DieSetSelectionFilterView()
    {
        InitializeComponent();
    }

    private void FavoriteToggleGrid_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is DieSetSelectionFilterVm vm)
        {
            vm.FavoriteOnly = !vm.FavoriteOnly;
            // Marking the press handled stops it bubbling to parent controls; presses without this
            // view model as DataContext stay unhandled.
            e.Handled = true;
        }
    }
}
