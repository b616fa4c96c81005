/*
 * Avalonia user control registered as the view for ObjectReadWriteTestVm.
 */
using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views;

public partial class ObjectReadWriteTestView : UserControl,IViewFor<ObjectReadWriteTestVm>
{
    /// <summary>
    /// InitializeComponent loads this control's AXAML markup and builds its child controls.
    /// </summary>
    public ObjectReadWriteTestView() { InitializeComponent(); }
}
