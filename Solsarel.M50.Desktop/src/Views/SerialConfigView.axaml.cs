using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.Configuration;

namespace Solsarel.M50.Desktop.Views;

/// <summary>
/// Represents a user control for configuring serial port settings
/// </summary>
public partial class SerialConfigView : UserControl,
    IViewFor<SerialConfigVm>
{
    /// <summary>
    /// Initializes a new instance of the SerialConfigView class
    /// </summary>
    public SerialConfigView()
    {
        // Loads the paired AXAML markup; its compiled bindings expect a SerialConfigVm as
        // DataContext.
        InitializeComponent();
    }
}
