/*
 * Avalonia user control that implements IViewFor for OpenSourceVm, with its layout defined in
 * markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views;

public partial class OpenSourceView : UserControl, IViewFor<OpenSourceVm>
{
    public OpenSourceView()
    {
        // Builds the controls from the paired XAML; named controls are not set until this runs.
        InitializeComponent();
    }
}
