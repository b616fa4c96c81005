/*
 * Avalonia user control declared through IViewFor as the view for CommunicationDiagnosticsVm.
 */
using Avalonia.Controls;
using Solsarel.M50.Desktop.ViewModels;
using Solsarel.Gui.Avalonia.Views;

namespace Solsarel.M50.Desktop.Views;

public partial class CommunicationDiagnosticsView : UserControl, IViewFor<CommunicationDiagnosticsVm>
{
    public CommunicationDiagnosticsView()
    {
        // Loads the paired AXAML markup, so named controls exist only after this call.
        InitializeComponent();
    }
}
