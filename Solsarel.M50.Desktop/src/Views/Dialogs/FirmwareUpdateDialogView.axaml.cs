using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels.Dialogs;

namespace Solsarel.M50.Desktop.Views.Dialogs;

/// <summary>
/// The firmware update dialog About opens: status, progress, and the buttons the VM shows.
/// </summary>
public partial class FirmwareUpdateDialogView : UserControl, IViewFor<FirmwareUpdateDialogVm>
{
    public FirmwareUpdateDialogView()
    {
        InitializeComponent();
    }
}
