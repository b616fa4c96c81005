/*
 * Avalonia user control acting as the view for a NavigationVm.
 */
using Avalonia.Controls;
using Solsarel.Core.Navigation;
using Solsarel.Gui.Avalonia.Views;

namespace Solsarel.M50.Desktop.Views
{
    public partial class ColumnNavigationView : UserControl, IViewFor<NavigationVm>
    {
        public ColumnNavigationView()
        {
            // Loads the paired AXAML markup, so named controls exist only after this call.
            InitializeComponent(true);
        }
    }
}
