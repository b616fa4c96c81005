/*
 * Avalonia user control code-behind that declares, through IViewFor, that it displays an
 * ImportReviewVm.
 */
using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels.Dialogs;

namespace Solsarel.M50.Desktop.Views.Dialogs;

public partial class ImportReviewView : UserControl, IViewFor<ImportReviewVm>
{
    /// <summary>
    /// InitializeComponent builds the controls defined in the paired XAML markup.
    /// </summary>
    public ImportReviewView() { InitializeComponent(); }
}
