/*
 * Avalonia user control for the directory dialog, declared as the view for DirectoryDialogVm.
 */
using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;

namespace Solsarel.Gui.Avalonia.Files;

public partial class DirectoryDialogView : UserControl, IViewFor<DirectoryDialogVm>
{
    public DirectoryDialogView()
    {
        // Loads the XAML-defined layout.
        InitializeComponent();
    }
}
