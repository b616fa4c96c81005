/*
 * Avalonia user control serving as the view for FileFilterVm; its constructor only loads the
 * markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Solsarel.Gui.Avalonia.Views;

namespace Solsarel.M50.Desktop.Views;

public partial class FileFilterView : UserControl, IViewFor<Solsarel.Gui.Avalonia.Files.FileFilterVm>
{
    public FileFilterView()
    {
        // Builds the controls declared in the paired XAML; without this call the view renders
        // empty.
        InitializeComponent();
    }
}
