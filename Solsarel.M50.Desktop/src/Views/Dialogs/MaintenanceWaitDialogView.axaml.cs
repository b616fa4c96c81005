using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels.Dialogs;

namespace Solsarel.M50.Desktop.Views.Dialogs;

/// <summary>
/// Shown by the Power page while update work finishes; it closes itself when the wait ends.
/// </summary>
public partial class MaintenanceWaitDialogView : UserControl, IViewFor<MaintenanceWaitDialogVm>
{
    public MaintenanceWaitDialogView()
    {
        InitializeComponent();
    }
}
