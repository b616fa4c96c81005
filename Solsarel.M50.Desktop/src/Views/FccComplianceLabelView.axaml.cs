using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views;

/// <summary>
/// The FCC e-label: product, test report and the part 15 statement, all read-only.
/// </summary>
public partial class FccComplianceLabelView : UserControl, IViewFor<FccComplianceLabelVm>
{
    public FccComplianceLabelView()
    {
        InitializeComponent();
    }
}
