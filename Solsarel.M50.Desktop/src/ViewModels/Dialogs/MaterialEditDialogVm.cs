/*
 * Edits a Material's name and notes and picks its parent category through an embedded
 * CategorySelectionVm. The two text boxes push edits straight into Material through their
 * ChangedCallback delegates. Those writes are suppressed while UpdateAllVms fills the boxes from
 * the model. BindView, UnbindView, activation and deactivation are forwarded to the child
 * selection view model, and Result records whether Okay or Cancel closed the dialog.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Domain.Common;
using Solsarel.Gui.Avalonia.Controls;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using VirtualKeyboard = Solsarel.Gui.Avalonia.VirtualKeyboard;

namespace Solsarel.M50.Desktop.ViewModels.Dialogs;

public partial class MaterialEditDialogVm: DialogViewModelBase
{
    public MessageBoxDialogResult Result { get; private set; }
    public Material? Material { get; set; }
    public Category? ParentCategory { get; set; }
    public CategorySelectionVm ParentCategorySelectionVm { get; }
    public TitledTextBoxEntryVm NameVm { get; }
    public TitledTextBoxEntryVm NotesVm { get; }

    /// <summary>
    /// Set while UpdateAllVms assigns box values, so any ChangedCallback raised by those
    /// assignments returns early instead of writing back into Material.
    /// </summary>
    private bool _blockVmUpdates = false;

    [ObservableProperty]
    private bool _isFavorite;


    public MaterialEditDialogVm(IFactory<CategorySelectionVm> categorySelectVmFactory)
    {
        NameVm = new TitledTextBoxEntryVm
        {
            Title = "Name",
            VirtualKeyboardTag = new()
            {
                KeyboardType = VirtualKeyboard.VirtualKeyboardType.AlphaNumeric
            },
            CenterContent = false,
            ChangedCallback = OnNameChanged
        };

        NotesVm = new TitledTextBoxEntryVm
        {
            Title = "Notes",
            VirtualKeyboardTag = new()
            {
                KeyboardType = VirtualKeyboard.VirtualKeyboardType.AlphaNumeric
            },
            CenterContent = false,
            ChangedCallback = OnNotesChanged
        };

        // The child selection view model comes from the factory, and its root category is fixed to
        // "Material" here, before any activation.
        ParentCategorySelectionVm = categorySelectVmFactory.Create();
        ParentCategorySelectionVm.RootCategory = "Material";
    }

    private void UpdateAllVms()
    {
        _blockVmUpdates = true;

        // With no Material the boxes are blanked and the favorite flag is reset. The flag must be
        // cleared before this early return, or every later edit would be ignored.
        if (Material is null)
        {
            NameVm.Value = string.Empty;
            NotesVm.Value = string.Empty;
            IsFavorite = false;
            _blockVmUpdates = false;
            return;
        }

        NameVm.Value = Material.Name;
        NotesVm.Value = Material.Notes;

        _blockVmUpdates = false;
    }

    public override void BindView()
    {
        base.BindView();

        ParentCategorySelectionVm.BindView();
        // Subscribed after the child is bound; UnbindView unsubscribes before unbinding the child,
        // in the reverse order.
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
        
        // A preset ParentCategory is cached first, because populating the child can change
        // SelectedCategoryNode, and the handler below would then overwrite ParentCategory while
        // bound.
        var cacheParentCategory = ParentCategory;
        await ParentCategorySelectionVm.OnActivatedAsync();
        await ParentCategorySelectionVm.PopulateCategoryListAsync();

        // No preset category: adopt whatever the child selected after populating, which may be
        // null. Otherwise restore the preset and select it in the child.
        if (cacheParentCategory is null)
        {
            ParentCategory = ParentCategorySelectionVm.SelectedCategoryNode?.Category;
        }
        else
        {
            ParentCategory = cacheParentCategory;
            ParentCategorySelectionVm.SelectCategory(cacheParentCategory);
        }
        
        UpdateAllVms();
    }

    public override async Task OnDeactivatedAsync()
    {
        // Child first, then base: the reverse of the activation order.
        await ParentCategorySelectionVm.OnDeactivatedAsync();
        await base.OnDeactivatedAsync();
    }

    private void ParentCategorySelectionVmOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only SelectedCategoryNode changes update ParentCategory, but every property change
        // re-queries DeleteCategory's CanExecute, since CategoryIsSelected reads the child's
        // Selection.
        if (e.PropertyName == nameof(CategorySelectionVm.SelectedCategoryNode))
        {
            ParentCategory = ParentCategorySelectionVm.SelectedCategoryNode?.Category;
        }

        DeleteCategoryCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void OkaySelected()
    {
        // Result is set before CloseDialog so it is already in place once the dialog closes.
        Result = MessageBoxDialogResult.Okay;
        CloseDialog();
    }

    [RelayCommand]
    private void CancelSelected()
    {
        Result = MessageBoxDialogResult.Cancel;
        CloseDialog();
    }

    /// <summary>
    /// CanExecute predicate for DeleteCategoryCommand, refreshed from the child's PropertyChanged
    /// handler.
    /// </summary>
    private bool CategoryIsSelected()
    {
        return ParentCategorySelectionVm.Selection is not null;
    }

    [RelayCommand]
    private async Task NewCategory()
    {
        // Forwards to the child's command only when it can run, passing the current ParentCategory
        // as the command parameter.
        if (ParentCategorySelectionVm.NewCategoryCommand.CanExecute(null))
        {
            await ParentCategorySelectionVm.NewCategoryCommand.ExecuteAsync(ParentCategory);
        }
    }

    [RelayCommand(CanExecute = nameof(CategoryIsSelected))]
    private async Task DeleteCategory()
    {
        if (ParentCategorySelectionVm.DeleteCategoryCommand.CanExecute(null))
        {
            await ParentCategorySelectionVm.DeleteCategoryCommand.ExecuteAsync(null);
        }
    }

    private void OnNameChanged(string? obj)
    {
        // Null text is stored as an empty string. Nothing is written while there is no Material or
        // while UpdateAllVms holds the block flag; OnNotesChanged follows the same rule.
        if (Material is null || _blockVmUpdates) return;
        Material.Name = obj ?? string.Empty;
    }

    private void OnNotesChanged(string? obj)
    {
        if (Material is null || _blockVmUpdates) return;
        Material.Notes = obj ?? string.Empty;
    }
}
