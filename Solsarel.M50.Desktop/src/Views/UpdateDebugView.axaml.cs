/*
 * Avalonia user control registered as the view for UpdateDebugVm.
 */
using Avalonia.Controls;

namespace Solsarel.M50.Desktop.Views;

public partial class UpdateDebugView : UserControl, Gui.Avalonia.Views.IViewFor<ViewModels.UpdateDebugVm>
{
    public UpdateDebugView()
    {
        // Builds the control's contents from its XAML markup.
        this.InitializeComponent();
    }
}
