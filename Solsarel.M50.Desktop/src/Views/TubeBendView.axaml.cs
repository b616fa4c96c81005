/*
 * Avalonia user control for a TubeBendVm, whose pointer-press handler runs the view model's
 * SelectDieSetCommand when the DataContext is a TubeBendVm.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.Tech;

namespace Solsarel.M50.Desktop.Views;

public partial class TubeBendView : UserControl, IViewFor<TubeBendVm>
{
    public TubeBendView()
    {
        InitializeComponent();
    }

    private async void DieSetSelectionView_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var vm = DataContext as TubeBendVm;
        if (vm is not null)
        {
            try
            {
                // Any exception the command throws is caught and discarded, so none leaves this
                // async void handler.
                await vm.SelectDieSetCommand.ExecuteAsync(null);
            }
            catch
            {
            }
        }
    }
}
