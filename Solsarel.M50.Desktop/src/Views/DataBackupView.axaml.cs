/*
 * Avalonia user control acting as the view for DataBackupVm, declared through IViewFor.
 */
using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views;

public partial class DataBackupView : UserControl, IViewFor<DataBackupVm>
{
    public DataBackupView()
    {
        // Loads the control's XAML layout; without it the view stays empty.
        InitializeComponent();
    }
}
