/*
 * Avalonia user control serving as the view for CalculatorVm; its constructor loads the AXAML
 * markup.
 */
using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views;


public partial class CalculatorView : UserControl, IViewFor<CalculatorVm>
{
    public CalculatorView()
    {
        this.InitializeComponent(true);
    }
}
