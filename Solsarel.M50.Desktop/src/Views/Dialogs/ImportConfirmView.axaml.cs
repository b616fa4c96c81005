/*
 * Avalonia user control that acts as the view for ImportConfirmVm through IViewFor.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels.Dialogs;

namespace Solsarel.M50.Desktop.Views.Dialogs;

public partial class ImportConfirmView : UserControl, IViewFor<ImportConfirmVm>
{
	public ImportConfirmView()
	{
		// Loads the paired markup so its child controls exist before anything uses them.
		InitializeComponent();
	}
}
