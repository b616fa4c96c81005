/*
 * Code-behind for the material profile edit dialog: pressing the category field runs the view
 * model's category-selection command when the data context is that view model and the command can
 * run.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels.Dialogs;

namespace Solsarel.M50.Desktop.Views.Dialogs;

public partial class MaterialProfileEditDialogView : UserControl, IViewFor<MaterialProfileEditDialogVm>
{
    public MaterialProfileEditDialogView()
    {
        InitializeComponent();
    }

    private async void CategorySelect_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Open category selector on click.
        if (DataContext is not MaterialProfileEditDialogVm vm)
        {
            return;
        }

        try
        {
            // Returns without running when the command reports it cannot execute, such as while
            // disabled.
            if (!vm.SelectCategoryCommand.CanExecute(null))
            {
                return;
            }

            // Awaited inside try so any exception from the command stays in this async void
            // handler.
            await vm.SelectCategoryCommand.ExecuteAsync(null);
        }
        catch
        {
            // ignore UI errors
        }
    }
}
