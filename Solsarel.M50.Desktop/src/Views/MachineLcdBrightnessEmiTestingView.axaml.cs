/*
 * Avalonia user control bound as the view for MachineLcdBrightnessEmiTestingVm; its markup lives
 * in the paired XAML file.
 */
using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views;

public partial class MachineLcdBrightnessEmiTestingView : UserControl,
	IViewFor<MachineLcdBrightnessEmiTestingVm>
{
	/// <summary>
	/// InitializeComponent loads the XAML layout, so named controls exist only after it runs.
	/// </summary>
	public MachineLcdBrightnessEmiTestingView()
		=> InitializeComponent();
}
