/*
 * Wraps a CategorySelectionVm in a dialog. Lifecycle calls are passed on to it, activation fills
 * its tree and then selects DefaultCategory, and the three category commands run the tree's own
 * commands only when those can execute. OkaySelected and CancelSelected set Result before closing,
 * so a caller reads Result and SelectedCategory, which reads the tree's live selection.
 */
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Domain.Common;
using System.Threading.Tasks;

namespace Solsarel.M50.Desktop.ViewModels.Dialogs;

/// <summary>
/// Picks a category under RootCategory, opening at DefaultCategory. The category commands are
/// passed on to the embedded tree.
/// </summary>
public partial class CategorySelectionDialogVm : DialogViewModelBase
{
    public MessageBoxDialogResult Result { get; private set; }
    public CategorySelectionVm CategorySelectionVm { get; }

    /// <summary>
    /// This property has no field of its own; reads and writes go straight to the embedded tree.
    /// </summary>
    public string RootCategory
    {
        get => CategorySelectionVm.RootCategory;
        set => CategorySelectionVm.RootCategory = value;
    }

    public Category? DefaultCategory { get; set; }

    public Category? SelectedCategory => CategorySelectionVm.Selection;

    public CategorySelectionDialogVm(IFactory<CategorySelectionVm> categorySelectionVmFactory)
    {
        CategorySelectionVm = categorySelectionVmFactory.Create();
    }

    public override void BindView()
    {
        base.BindView();
        CategorySelectionVm.BindView();
    }

    public override void UnbindView()
    {
        CategorySelectionVm.UnbindView();
        base.UnbindView();
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        await CategorySelectionVm.OnActivatedAsync();
        // Selection comes after the fill so that DefaultCategory is applied to a populated tree; a
        // null DefaultCategory leaves the tree's selection as it is.
        await CategorySelectionVm.PopulateCategoryListAsync();
        if (DefaultCategory != null)
            CategorySelectionVm.SelectCategory(DefaultCategory);
    }

    public override async Task OnDeactivatedAsync()
    {
        await CategorySelectionVm.OnDeactivatedAsync();
        await base.OnDeactivatedAsync();
    }

    [RelayCommand]
    private async Task NewCategory()
    {
        // The current selection is passed to both CanExecute and ExecuteAsync, and null is passed
        // when nothing is selected. When CanExecute is false the click does nothing.
        if (CategorySelectionVm.NewCategoryCommand.CanExecute(SelectedCategory))
            await CategorySelectionVm.NewCategoryCommand.ExecuteAsync(SelectedCategory);
    }

    [RelayCommand]
    private async Task EditCategory()
    {
        // Edit and delete pass null, so the tree's commands get no parameter from this dialog.
        if (CategorySelectionVm.EditCategoryCommand.CanExecute(null))
            await CategorySelectionVm.EditCategoryCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task DeleteCategory()
    {
        if (CategorySelectionVm.DeleteCategoryCommand.CanExecute(null))
            await CategorySelectionVm.DeleteCategoryCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void OkaySelected()
    {
        // Result is set before CloseDialog, so it is already final when the dialog closes.
        Result = MessageBoxDialogResult.Okay;
        CloseDialog();
    }

    [RelayCommand]
    private void CancelSelected()
    {
        Result = MessageBoxDialogResult.Cancel;
        CloseDialog();
    }
}
