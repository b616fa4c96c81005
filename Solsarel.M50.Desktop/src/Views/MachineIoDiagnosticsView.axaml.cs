/*
 * Code-behind for an Avalonia user control declared as the view for MachineIoDiagnosticsVm.
 */
namespace Solsarel.M50.Desktop.Views;

using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;

using ViewModels;

public partial class MachineIoDiagnosticsView : UserControl, IViewFor<MachineIoDiagnosticsVm>
{
    public MachineIoDiagnosticsView()
    {
        // Loads the paired XAML layout, which must happen before any child control is used.
        InitializeComponent();
    }
}
