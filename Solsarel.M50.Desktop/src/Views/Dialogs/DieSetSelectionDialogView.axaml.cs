using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels.Dialogs;

namespace Solsarel.M50.Desktop.Views.Dialogs;

/// <summary>
/// The die set picker (Params tab, bends): the die set filter and list with Clear Filter and
/// OK/Cancel.
/// </summary>
public partial class DieSetSelectionDialogView : UserControl, IViewFor<DieSetSelectionDialogVm>
{
    public DieSetSelectionDialogView()
    {
        InitializeComponent();
    }
}
