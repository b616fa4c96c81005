/*
 * Avalonia user control serving as the IViewFor view of CategorySelectionVm.
 */
using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views;

public partial class CategorySelectionView : UserControl, IViewFor<CategorySelectionVm>
{
	public CategorySelectionView()
	{
		// Loads the paired XAML; named controls stay unset until this runs.
		InitializeComponent();
	}
}
