using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.Configuration;

namespace Solsarel.M50.Desktop.Views;

/// <summary>
/// The spindle encoder calibration page, laid out in the VM's four steps.
/// </summary>
public partial class SpindleEncoderSettingsView : UserControl, IViewFor<SpindleEncoderSettingsVm>
{
    public SpindleEncoderSettingsView()
    {
        InitializeComponent();
    }
}
