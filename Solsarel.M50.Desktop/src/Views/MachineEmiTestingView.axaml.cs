using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views;

public partial class MachineEmiTestingView : UserControl, IViewFor<MachineEmiTestingVm>
{
    public MachineEmiTestingView()
    {
        // Child views take their DataContexts from MachineEmiTestingVm properties.
        InitializeComponent();
    }
}
