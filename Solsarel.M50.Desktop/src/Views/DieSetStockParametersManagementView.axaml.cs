/*
 * Code-behind for an Avalonia control that turns pointer presses on its material and die-set areas
 * into awaited calls of the matching view-model selection commands.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels.Bender;

namespace Solsarel.M50.Desktop.Views;

public partial class DieSetStockParametersManagementView : UserControl, IViewFor<DieSetStockParametersManagementVm>
{
	public DieSetStockParametersManagementView()
	{
		this.InitializeComponent();
	}

	private async void MaterialSelectionView_OnPointerPressed(object? sender, PointerPressedEventArgs e)
	{
		// Presses arriving while no such view model is bound are ignored.
		if (DataContext is not DieSetStockParametersManagementVm vm)
			return;

		// Errors are swallowed here because an exception escaping this async void handler would
		// propagate to the UI synchronization context.
		try
		{
			await vm.SelectMaterialCommand.ExecuteAsync(null);
		}
		catch
		{
		}
	}

	private async void DieSetSelectionView_OnPointerPressed(object? sender, PointerPressedEventArgs e)
	{
		if (DataContext is not DieSetStockParametersManagementVm vm)
			return;

		try
		{
			await vm.SelectDieSetCommand.ExecuteAsync(null);
		}
		catch
		{
		}
	}
}
