/*
 * User control whose constructor loads its markup; IViewFor marks it as the view for
 * CategoryEditDialogVm.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Solsarel.M50.Desktop.ViewModels.Dialogs;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;

namespace Solsarel.M50.Desktop.Views.Dialogs;

public partial class CategoryEditDialogView : UserControl, IViewFor<CategoryEditDialogVm>
{
    public CategoryEditDialogView()
    {
        // Builds the markup-declared controls, so this call must come before any code that uses
        // them.
        InitializeComponent();
    }
}
