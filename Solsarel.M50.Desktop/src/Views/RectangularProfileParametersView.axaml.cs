using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views
{
    public partial class RectangularProfileParametersView : UserControl, IViewFor<RectangularProfileParametersVm>
    {
        public RectangularProfileParametersView()
        {
            this.InitializeComponent();
        }
    }
}
