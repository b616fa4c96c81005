using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels.Dialogs;

namespace Solsarel.M50.Desktop.Views.Dialogs;

/// <summary>
/// The device backups dialog About opens, with the bindings the original view recorded
/// (CompiledAvaloniaXaml helpers).
/// </summary>
public partial class BackupManagementView : UserControl, IViewFor<BackupManagementVm>
{
    public BackupManagementView()
    {
        InitializeComponent();
    }
}
