using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.Configuration;

namespace Solsarel.M50.Desktop.Views;

/// <summary>
/// PumpSettingsView
/// This page shows the pump settings
/// </summary>
public partial class PumpSettingsView : UserControl, IViewFor<PumpSettingsVm>
{
    public PumpSettingsView()
    {
        // Loads the markup; its compiled bindings require a PumpSettingsVm DataContext.
        InitializeComponent();
    }
}
