/*
 * Avalonia view bound to the tube bends view model, whose button click toggles the status grid
 * between upright and turned upside down.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views;

public partial class TubeBendsView : UserControl, IViewFor<TubeBendsVm>
{
    public TubeBendsView()
    {
        InitializeComponent();
    }

    private void Button_OnClick(object? sender, RoutedEventArgs e)
    {
        // A null transform stands for upright, so any other transform on the grid, not only this
        // rotation, is cleared on the next click.
        StatusGrid.RenderTransform = (StatusGrid.RenderTransform is null) ? new RotateTransform(180) : null;
    }
}
