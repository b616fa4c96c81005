using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views;

/// <summary>The active bend of the part, with previous and next.</summary>
public partial class TubeBendSelectView : UserControl, IViewFor<TubeBendSelectVm>
{
    public TubeBendSelectView()
    {
        InitializeComponent();
    }
}
