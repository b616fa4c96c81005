/*
 * Avalonia user control code-behind that acts as the view for MaterialManagementVm; its
 * constructor only builds the layout from the paired markup.
 */
using System.Timers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Solsarel.Gui.Avalonia.Views.Converters;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views;

public partial class MaterialManagementView : UserControl, IViewFor<MaterialManagementVm>
{
    public MaterialManagementView()
    {
        // Named controls from the markup exist only after this call, so any later setup in the
        // constructor must come after it.
        InitializeComponent();
    }
}
