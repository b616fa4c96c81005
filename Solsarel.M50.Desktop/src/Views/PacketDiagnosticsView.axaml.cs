/*
 * Avalonia user control that acts as the view for PacketDiagnosticsVm, with its layout defined in
 * markup.
 */
using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views;

public partial class PacketDiagnosticsView : UserControl, IViewFor<PacketDiagnosticsVm>
{
    public PacketDiagnosticsView()
    {
        // Builds the markup-defined controls; it must run before any named control is used.
        InitializeComponent();
    }
}
