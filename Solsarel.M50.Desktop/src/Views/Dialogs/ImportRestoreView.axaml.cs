/*
 * Avalonia user control code-behind, marked through IViewFor as the view for ImportRestoreVm.
 */
using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels.Dialogs;

namespace Solsarel.M50.Desktop.Views.Dialogs;

public partial class ImportRestoreView : UserControl, IViewFor<ImportRestoreVm> {
    public ImportRestoreView() {
        // Loads the paired XAML layout into this control.
        InitializeComponent();
    }
}
