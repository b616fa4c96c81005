using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels.Bender;

namespace Solsarel.M50.Desktop.Views;

/// <summary>The chosen die set beside a bend or part, with the mismatch warning icon.</summary>
public partial class DieSetSelectionSummaryView : UserControl, IViewFor<DieSetSelectionSummaryVm>
{
    public DieSetSelectionSummaryView()
    {
        InitializeComponent();
    }
}
