/*
 * Avalonia user control declared as the view for WorkspaceNavigationVm.
 */
using Avalonia.Controls;

using Solsarel.Core.Navigation;
using Solsarel.Gui.Avalonia.Views;

namespace Solsarel.M50.Desktop.Views;

public partial class WorkspaceNavigationView: UserControl, IViewFor<WorkspaceNavigationVm>
{
    public WorkspaceNavigationView()
    {
        // Loads the control's markup layout, which must happen before its child controls exist.
        this.InitializeComponent();
    }
}
