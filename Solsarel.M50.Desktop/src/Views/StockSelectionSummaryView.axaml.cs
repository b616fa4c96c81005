/*
 * Code-behind that loads this control's markup and declares it the view for
 * StockSelectionSummaryVm.
 */
using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views;

public partial class StockSelectionSummaryView : UserControl, IViewFor<StockSelectionSummaryVm>
{
    public StockSelectionSummaryView()
    {
        InitializeComponent();
    }
}
