/*
 * Avalonia user control serving as the view for AdjustDialogVm, built from its paired XAML markup.
 */
using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels.Dialogs;

namespace Solsarel.M50.Desktop.Views
{
    public partial class AdjustDialogView : UserControl, IViewFor<AdjustDialogVm>
    {
        public AdjustDialogView()
        {
            // Loads the XAML-defined layout, so child controls exist only after this call returns.
            InitializeComponent();
        }
    }
}
