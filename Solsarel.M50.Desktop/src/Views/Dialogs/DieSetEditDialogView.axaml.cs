/*
 * Declares an Avalonia user control tied to DieSetEditDialogVm through IViewFor.
 */
namespace Solsarel.M50.Desktop.Views.Dialogs;

using Gui.Avalonia.Views;
using ViewModels.Dialogs;
using global::Avalonia.Controls;

public partial class DieSetEditDialogView : UserControl, IViewFor<DieSetEditDialogVm>
{
    public DieSetEditDialogView()
    {
        // Builds the controls from the matching XAML markup.
        InitializeComponent();
    }
}
