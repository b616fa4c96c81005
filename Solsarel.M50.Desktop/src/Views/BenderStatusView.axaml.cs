using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views;

public partial class BenderStatusView : UserControl, IViewFor<BenderStatusVm>
{
    public BenderStatusView()
    {
        InitializeComponent();
    }
}
