/*
 * Avalonia user control declared, through IViewFor, as the view for MaterialEditDialogVm.
 */
using Avalonia.Controls;

namespace Solsarel.M50.Desktop.Views.Dialogs;

public partial class MaterialEditDialogView : UserControl, Solsarel.Gui.Avalonia.Views.IViewFor<Solsarel.M50.Desktop.ViewModels.Dialogs.MaterialEditDialogVm>
{
    public MaterialEditDialogView()
    {
        // Loads the control tree defined in the matching XAML file.
        InitializeComponent();
    }
}
