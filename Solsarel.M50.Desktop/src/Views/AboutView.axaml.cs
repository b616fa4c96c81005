/*
 * Avalonia user control registered as the view for AboutVm; its layout comes from markup.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views;

public partial class AboutView : UserControl, IViewFor<AboutVm>
{
    public AboutView()
    {
        // Loads the paired markup, which builds the control's visual content.
        InitializeComponent();
    }
}
