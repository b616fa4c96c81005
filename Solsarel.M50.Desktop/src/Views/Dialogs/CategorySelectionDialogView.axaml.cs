using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels.Dialogs;

namespace Solsarel.M50.Desktop.Views.Dialogs;

/// <summary>
/// The category picker the profile edit dialog opens: the category tree with its new, edit and
/// delete buttons, and OK/Cancel.
/// </summary>
public partial class CategorySelectionDialogView : UserControl, IViewFor<CategorySelectionDialogVm>
{
    public CategorySelectionDialogView()
    {
        InitializeComponent();
    }
}
