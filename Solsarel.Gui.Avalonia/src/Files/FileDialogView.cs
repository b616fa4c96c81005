/*
 * Declares an Avalonia user control implementing IViewFor<FileDialogVm>, whose constructor only
 * calls InitializeComponent.
 */
using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;

namespace Solsarel.Gui.Avalonia.Files
{
    public partial class FileDialogView : UserControl, IViewFor<FileDialogVm>
    {
        public FileDialogView()
        {
            InitializeComponent();
        }
    }
}
