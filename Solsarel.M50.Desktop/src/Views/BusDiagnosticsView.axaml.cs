/*
 * Avalonia user control serving as the view for BusDiagnosticsVm; construction loads its
 * AXAML-defined content.
 */
using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views;

public partial class BusDiagnosticsView : UserControl, IViewFor<BusDiagnosticsVm>
{
    public BusDiagnosticsView()
    {
        InitializeComponent(true);
    }
}
