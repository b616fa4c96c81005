/*
 * Avalonia user control registered as the view for ClockVm through IViewFor.
 */
using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views;

/// <summary>
/// Interaction logic for ClockView.xaml
/// </summary>
public partial class ClockView : UserControl, IViewFor<ClockVm> {
    public ClockView() {
        // Loads the control's AXAML markup; named child controls are only available after this
        // call.
        InitializeComponent();
    }
}
