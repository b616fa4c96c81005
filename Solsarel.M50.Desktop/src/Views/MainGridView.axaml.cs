/*
 * Declares the Avalonia user control that displays a MainGridVm, loading its markup when
 * constructed.
 */
using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views;

public partial class MainGridView : UserControl, IViewFor<MainGridVm>
{
    public MainGridView()
    {
        InitializeComponent(true);
    }
}
