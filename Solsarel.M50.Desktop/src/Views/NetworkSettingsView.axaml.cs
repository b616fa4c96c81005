/*
 * Avalonia user control declared as the view for NetworkSettingsVm through IViewFor.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views;

public partial class NetworkSettingView : UserControl, IViewFor<NetworkSettingsVm>
{
    public NetworkSettingView()
    {
        // Loads the control's AXAML markup and builds its child controls.
        InitializeComponent();
    }
}
