/*
 * Loads the markup of the view for TitledTextBoxEntryVm; it adds no behaviour of its own.
 */
using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;

namespace Solsarel.Gui.Avalonia.Controls;

public partial class TitledTextBoxEntryView : UserControl, IViewFor<TitledTextBoxEntryVm>
{
    public TitledTextBoxEntryView()
    {
        InitializeComponent();
    }
}
