using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views;

/// <summary>
/// A <see cref="UserControl"/> that represents the filter component for material selection.
/// </summary>
public partial class MaterialSelectionFilterView : UserControl, IViewFor<MaterialSelectionFilterVm>
{
    public MaterialSelectionFilterView()
    {
        // Loads the markup; without this call the view shows no content.
        InitializeComponent();
    }
}
