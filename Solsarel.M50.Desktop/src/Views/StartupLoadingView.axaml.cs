/*
 * Code-behind for a user control that loads its markup and declares itself the view for
 * StartupLoadingVm.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views;

public partial class StartupLoadingView : UserControl, IViewFor<StartupLoadingVm>
{
    public StartupLoadingView()
    {
        InitializeComponent();
    }
}
