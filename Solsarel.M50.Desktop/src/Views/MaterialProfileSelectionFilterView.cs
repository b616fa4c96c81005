/*
 * Avalonia view for the material profile selection filter, where a pointer press handler toggles
 * the bound view model's FavoritesOnly flag.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;


namespace Solsarel.M50.Desktop.Views;

public partial class MaterialProfileSelectionFilterView : UserControl, IViewFor<MaterialProfileSelectionFilterVm>
{
    public MaterialProfileSelectionFilterView()
    {
        InitializeComponent();
    }

    private void FavoriteToggleGrid_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // When DataContext is not this view model, the press is ignored and left unhandled.
        if (DataContext is MaterialProfileSelectionFilterVm vm)
        {
            vm.FavoritesOnly = !vm.FavoritesOnly;
            // Marking the event handled stops it from bubbling to parent controls.
            e.Handled = true;
        }
    }
}
