/*
 * Avalonia control that declares itself the view for SystemUpdateDialogVm and builds its content
 * from markup.
 */
using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels.Dialogs;

namespace Solsarel.M50.Desktop.Views.Dialogs;

public partial class SystemUpdateDialogView : UserControl, IViewFor<SystemUpdateDialogVm>
{
    public SystemUpdateDialogView()
    {
        // Loads the controls declared in the paired markup, so it must run before they are used.
        InitializeComponent();
    }
}
