/*
 * Dialog for naming a category and choosing its parent through an embedded CategorySelectionVm.
 * Whenever the name or the parent selection changes, it rewrites Category.Path as parent path +
 * "/" + name and shows the result in the read-only path field. Two flags hold back that rewrite:
 * _populating while activation fills the parent list and selects the initial parent, and
 * _blockVmUpdates while UpdateAllVms writes the field values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Domain.Common;
using Solsarel.Gui.Avalonia.Controls;

namespace Solsarel.M50.Desktop.ViewModels.Dialogs;

public partial class CategoryEditDialogVm : DialogViewModelBase
{
    public MessageBoxDialogResult Result { get; private set; }

    public CategorySelectionVm ParentCategorySelectionVm { get; set; }
    /// <summary>
    /// Starts as the caller's parent and is replaced whenever the user selects a different node in
    /// the parent list.
    /// </summary>
    public Category? ParentCategory { get; set; }

    public string RootCategory
    {
        get => ParentCategorySelectionVm.RootCategory;
        set => ParentCategorySelectionVm.RootCategory = value;
    }

    public Category? Category { get; set; }
    public TitledTextBoxEntryVm NameVm { get; }
    public TitledTextBoxEntryVm PathVm { get; }
    /// <summary>
    /// While true, OnNameChanged ignores name edits, so values written by UpdateAllVms do not
    /// rebuild the path.
    /// </summary>
    private bool _blockVmUpdates = false;
    private bool _populating = false;

    public CategoryEditDialogVm(IFactory<CategorySelectionVm> categorySelectionVmFactory)
    {
        NameVm = new TitledTextBoxEntryVm
        {
            Title = "Name",
            VirtualKeyboardTag = new() { KeyboardType = Gui.Avalonia.VirtualKeyboard.VirtualKeyboardType.AlphaNumeric },
            CenterContent = false,
            ChangedCallback = OnNameChanged
        };
        PathVm = new TitledTextBoxEntryVm
        {
            Title = "Full Path",
            VirtualKeyboardTag = new() { KeyboardType = Gui.Avalonia.VirtualKeyboard.VirtualKeyboardType.AlphaNumeric },
            CenterContent = false,
            IsReadOnly = true
        };
        ParentCategorySelectionVm = categorySelectionVmFactory.Create();
    }

    private void UpdateAllVms()
    {
        _blockVmUpdates = true;

        // A missing category or one at the root path gets empty fields; this early return also
        // skips the Okay re-check.
        if (Category == null || Category.Path == ParentCategorySelectionVm.RootCategory)
        {
            NameVm.Value = string.Empty;
            PathVm.Value = string.Empty;
            _blockVmUpdates = false;
            return;
        }

        NameVm.Value = CategoryData.GetCategoryName(Category);
        PathVm.Value = Category.Path;

        _blockVmUpdates = false;
        OkaySelectedCommand.NotifyCanExecuteChanged();
    }

    public override void BindView()
    {
        base.BindView();

        ParentCategorySelectionVm.BindView();
        // Subscribed here and detached in UnbindView, so parent selections are tracked only while
        // the view is bound.
        ParentCategorySelectionVm.PropertyChanged += ParentCategorySelectionVmOnPropertyChanged;
    }

    public override void UnbindView()
    {
        ParentCategorySelectionVm.PropertyChanged -= ParentCategorySelectionVmOnPropertyChanged;
        ParentCategorySelectionVm.UnbindView();

        base.UnbindView();
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();

        _populating = true;
        try
        {
            await ParentCategorySelectionVm.OnActivatedAsync();
            // A category with Id 0 or below is given to the selector as null, and so is a null
            // Category.
            ParentCategorySelectionVm.EditingCategory = Category?.Id <= 0 ? null : Category;
            await ParentCategorySelectionVm.PopulateCategoryListAsync();
            // This selection happens while _populating is set, so the handler ignores it and
            // ParentCategory keeps the caller's value.
            ParentCategorySelectionVm.SelectCategory(ParentCategory);
        }
        finally
        {
            _populating = false;
        }

        // Runs after the parent list is ready, so the fields show the category's current name and
        // path.
        UpdateAllVms();
    }

    public override async Task OnDeactivatedAsync()
    {
        await ParentCategorySelectionVm.OnDeactivatedAsync();
        await base.OnDeactivatedAsync();
    }

    private void ParentCategorySelectionVmOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_populating)
            return;

        // Only SelectedCategoryNode changes ParentCategory, but any other property change from the
        // selector still rebuilds the path.
        if (e.PropertyName == nameof(CategorySelectionVm.SelectedCategoryNode))
            ParentCategory = ParentCategorySelectionVm.SelectedCategoryNode?.Category;

        UpdateCategoryPath();
    }

    private bool CanAcceptEdit()
    {
        // Okay stays disabled until the name is non-empty.
        return !string.IsNullOrEmpty(NameVm.Value);
    }

    [RelayCommand(CanExecute = nameof(CanAcceptEdit))]
    private void OkaySelected()
    {
        Result = MessageBoxDialogResult.Okay;
        CloseDialog();
    }

    [RelayCommand]
    private void CancelSelected()
    {
        Result = MessageBoxDialogResult.Cancel;
        CloseDialog();
    }

    private void OnNameChanged(string obj)
    {
        if (_blockVmUpdates)
            return;
        UpdateCategoryPath();
    }

    private void UpdateCategoryPath()
    {
        // Without a category there is no path to update, so name and parent edits have no effect.
        if (Category == null)
            return;

        var parentPath = ParentCategory == null ? ParentCategorySelectionVm.RootCategory : ParentCategory.Path;
        // Writes into the Category object itself: parent path "A/B" and name "C" give "A/B/C", and
        // with no parent the selector's root is used.
        Category.Path = parentPath + "/" + NameVm.Value;
        PathVm.Value = Category.Path;
        OkaySelectedCommand.NotifyCanExecuteChanged();
    }
}
