/*
 * Code-behind for the main desktop window; it only loads its markup.
 */
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Solsarel.Gui.Avalonia.SingleWindowApplication;

public partial class AvaloniaSingleWindowDesktopMainWindow : global::Avalonia.Controls.Window
{
    public AvaloniaSingleWindowDesktopMainWindow()
    {
        InitializeComponent();
    }
}
