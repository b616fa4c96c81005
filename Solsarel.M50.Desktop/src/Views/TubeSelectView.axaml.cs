/*
 * Avalonia user control serving as the view for TubeSelectVm, built from its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Solsarel.M50.Desktop.Tech;

namespace Solsarel.M50.Desktop.Views;

public partial class TubeSelectView : UserControl, Solsarel.Gui.Avalonia.Views.IViewFor<TubeSelectVm>
{
    public TubeSelectView()
    {
        // Loads the XAML layout; without this call the control shows no content.
        InitializeComponent();
    }
}
