/*
 * Avalonia user control that serves as the view for MachineRamEmiTestingVm.
 */
using Avalonia.Controls;

namespace Solsarel.M50.Desktop.Views;

public partial class MachineRamEmiTestingView : UserControl, Solsarel.Gui.Avalonia.Views.IViewFor<Solsarel.M50.Desktop.ViewModels.MachineRamEmiTestingVm>
{
    public MachineRamEmiTestingView()
    {
        // Loads the controls declared in the matching axaml markup.
        InitializeComponent();
    }
}
