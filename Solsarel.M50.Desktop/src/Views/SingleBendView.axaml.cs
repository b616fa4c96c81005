/*
 * Pointer-press handlers each run one async command on the SingleBendVm held in DataContext:
 * material, material profile or die set. A button click toggles a 180-degree rotation of
 * BenderStatusView.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views;

public partial class SingleBendView : UserControl, IViewFor<SingleBendVm>
{
    public SingleBendView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Does nothing when DataContext is not a SingleBendVm. Any exception from the command is
    /// swallowed, so a failed selection leaves the view as it was and never escapes this async void
    /// handler. The two handlers below follow the same pattern.
    /// </summary>
    private async void MaterialSelectionView_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is SingleBendVm vm)
        {
            try
            {
                await vm.SelectMaterialCommand.ExecuteAsync(null);
            }
            catch
            {
            }
        }
    }

    private async void MaterialProfileSelectionView_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is SingleBendVm vm)
        {
            try
            {
                await vm.SelectMaterialProfileCommand.ExecuteAsync(null);
            }
            catch
            {
            }
        }
    }

    private async void DieSetSelectionView_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not SingleBendVm vm)
            return;

        try
        {
            await vm.SelectDieSetCommand.ExecuteAsync(null);
        }
        catch
        {
        }
    }

    /// <summary>
    /// A null RenderTransform becomes a 180-degree RotateTransform, and any non-null transform is
    /// cleared to null, so repeated clicks alternate between upright and upside down.
    /// </summary>
    private void Button_OnClick(object? sender, RoutedEventArgs e)
    {
        BenderStatusView.RenderTransform = BenderStatusView.RenderTransform == null
                                               ? new RotateTransform(180)
                                               : null;
    }
}
