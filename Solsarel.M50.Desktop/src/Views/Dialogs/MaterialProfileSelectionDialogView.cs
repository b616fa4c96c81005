using System.Diagnostics.CodeAnalysis;
using System.CodeDom.Compiler;

namespace Solsarel.M50.Desktop.Views.Dialogs
{
    public partial class MaterialProfileSelectionDialogView : global::Avalonia.Controls.UserControl, global::Solsarel.Gui.Avalonia.Views.IViewFor<global::Solsarel.M50.Desktop.ViewModels.Dialogs.MaterialProfileSelectionDialogVm>
    {
        public MaterialProfileSelectionDialogView()
        {
            InitializeComponent();
        }
    }
}
