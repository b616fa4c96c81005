/*
 * Avalonia user control acting as the view for RoundProfileParametersVm, with its layout in the
 * paired axaml markup.
 */
using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views
{
    public partial class RoundProfileParametersView : UserControl, IViewFor<RoundProfileParametersVm>
    {
        public RoundProfileParametersView()
        {
            // Builds the controls declared in the axaml markup; nothing else is set up here.
            this.InitializeComponent();
        }
    }
}
