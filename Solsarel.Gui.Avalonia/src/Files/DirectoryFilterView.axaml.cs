/*
 * Loads the markup of the directory tree view; it adds no behaviour of its own.
 */
using Avalonia.Controls;

namespace Solsarel.Gui.Avalonia.Files;

public partial class DirectoryFilterView : UserControl
{
    public DirectoryFilterView()
    {
        InitializeComponent();
    }
}
