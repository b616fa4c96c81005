using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views;

public partial class PartVisualizerView : UserControl, IViewFor<PartVisualizerVm>
{
    public PartVisualizerView()
    {
        InitializeComponent();
    }
}
