/*
 * Avalonia user control declared as the view for MaterialProfileManagementVm through IViewFor.
 */
using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views;

public partial class MaterialProfileManagementView : UserControl, IViewFor<MaterialProfileManagementVm>
{
    public MaterialProfileManagementView()
    {
        // Loads the control's XAML layout, so named child controls exist only after this call.
        InitializeComponent();
    }
}
