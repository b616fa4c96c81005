/*
 * Manages material profiles and their categories for a view by driving a child selection filter
 * view model, which holds the current profile and category selection, plus a profile service and a
 * dialog service. Changes to the filter's selection re-evaluate command availability. Create and
 * edit run a dialog loop: each pass opens a fresh edit dialog on a deep copy of the last input,
 * validates the result, and either reopens the dialog or persists the changes and updates the
 * filter's list. Category commands delegate to the filter's category selection view model.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Domain.Common;
using Solsarel.Core.Dialog;
using Solsarel.M50.Desktop.Tech;
using Solsarel.M50.Desktop.ViewModels.Dialogs;

namespace Solsarel.M50.Desktop.ViewModels;

public partial class MaterialProfileManagementVm : ViewModelBase
{
    private readonly IMaterialProfileService _materialProfileService;
    
    private readonly IDialogService _dialogService;
    
    private readonly IFactory<MaterialProfileEditDialogVm> _editDialogVmFactory;
    
    public MaterialProfileSelectionFilterVm MaterialProfileSelectionFilterVm { get; }

    /// <summary>
    /// Read through to the filter on each access, so the selection is never cached here and may be
    /// null whenever the filter has nothing selected.
    /// </summary>
    private MaterialProfileEntityNode? SelectedMaterialProfile
        => MaterialProfileSelectionFilterVm.SelectedMaterialProfileNode;
    
    private Category? SelectedMaterialProfileCategory
        => MaterialProfileSelectionFilterVm.SelectedCategoryNode?.Category;
    
    /// <summary>
    /// Text and icon key for the favorite toggle; they are set as a side effect whenever
    /// MaterialProfileIsSelected is evaluated, so they follow every re-evaluation of the profile
    /// commands' CanExecute.
    /// </summary>
    [ObservableProperty]
    private string _favoriteToggleText = string.Empty;
    
    [ObservableProperty]
    private string _favoriteIconKey = string.Empty;

    public MaterialProfileManagementVm(
        IMaterialProfileService materialProfileService,
        IDialogService dialogService,
        IFactory<MaterialProfileSelectionFilterVm> materialProfileSelectionFilterVmFactory,
        IFactory<MaterialProfileEditDialogVm> editDialogVmFactory)
    {
        _materialProfileService = materialProfileService;
        _materialProfileService = materialProfileService;
        _dialogService = dialogService;
        _editDialogVmFactory = editDialogVmFactory;
        MaterialProfileSelectionFilterVm = materialProfileSelectionFilterVmFactory.Create();
    }

    /// <summary>
    /// Binding mirrors UnbindView in reverse order, so the handler is attached only after the
    /// filter is bound and detached before it is unbound.
    /// </summary>
    public override void BindView()
    {
        base.BindView();
        MaterialProfileSelectionFilterVm.BindView();
        MaterialProfileSelectionFilterVm.PropertyChanged += MaterialSelectionFilterVmOnPropertyChanged;
    }
    
    public override void UnbindView()
    {
        MaterialProfileSelectionFilterVm.PropertyChanged -= MaterialSelectionFilterVmOnPropertyChanged;
        MaterialProfileSelectionFilterVm.UnbindView();
        base.UnbindView();
    }
    
    /// <summary>
    /// Activation runs base first and then the filter; deactivation reverses that order.
    /// </summary>
    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        await MaterialProfileSelectionFilterVm.OnActivatedAsync();
    }
    
    public override async Task OnDeactivatedAsync()
    {
        await MaterialProfileSelectionFilterVm.OnDeactivatedAsync();
        await base.OnDeactivatedAsync();
    }

    /// <summary>
    /// Profile selection changes re-evaluate the three profile commands, which also refreshes the
    /// favorite label through MaterialProfileIsSelected. Category selection changes re-evaluate the
    /// category-dependent commands. NewCategory has no CanExecute and needs no notification.
    /// </summary>
    private void MaterialSelectionFilterVmOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MaterialProfileSelectionFilterVm.SelectedMaterialProfileNode):
                EditMaterialProfileCommand.NotifyCanExecuteChanged();
                DeleteMaterialProfileCommand.NotifyCanExecuteChanged();
                ToggleFavoriteCommand.NotifyCanExecuteChanged();
                break;
            case nameof(MaterialProfileSelectionFilterVm.SelectedCategoryNode):
                CreateMaterialProfileCommand.NotifyCanExecuteChanged();
                EditCategoryCommand.NotifyCanExecuteChanged();
                DeleteCategoryCommand.NotifyCanExecuteChanged();
                break;
            default:
                break;
        }
    }
    
    [RelayCommand(CanExecute = nameof(CategoryIsSelected))]
    private async Task CreateMaterialProfile()
    {
        // Null, null and false mean the first pass starts from a blank profile under the currently
        // selected category; later passes reuse what the user entered.
        var materialProfile = (MaterialProfileEntity?)null;
        var parentCategory = (Category?)null;
        var isFavorite = false;

        while (true)
        {
            var editDialogVm = _editDialogVmFactory.Create();
            // The dialog always edits a deep copy, so a cancelled or rejected pass leaves the kept
            // input untouched until it is copied back below.
            editDialogVm.MaterialProfile = materialProfile?.GetDeepCopy() ?? new ()
            {
                Description = string.Empty,
                DimensionDescription = string.Empty,
                EncodedProfile = string.Empty
            };
            editDialogVm.ParentCategory = parentCategory ?? SelectedMaterialProfileCategory;
            editDialogVm.IsFavorite = isFavorite;
            await _dialogService.ShowDialogAsync(editDialogVm);

            // Cancel exits without saving anything, even after earlier passes that failed
            // validation.
            if (editDialogVm.Result is MessageBoxDialogResult.Cancel) return;

            materialProfile = editDialogVm.MaterialProfile;
            parentCategory = editDialogVm.ParentCategory;
            isFavorite = editDialogVm.IsFavorite;
                
            // On a validation failure the loop reopens a new dialog prefilled with the rejected
            // input, so the user can correct it instead of retyping.
            if (!await VerifyMaterialProfileEdit(materialProfile, editDialogVm.ParentCategory)) continue;
            
            // Categories are reloaded before the profile is written, then the profile is inserted,
            // assigned its category and flagged, in that order, before it is added to the filter
            // and selected.
            await MaterialProfileSelectionFilterVm.PopulateCategoryListAsync();

            await _materialProfileService.InsertMaterialProfileAsync(materialProfile);
            await _materialProfileService.SetMaterialProfileCategoryAsync(materialProfile, editDialogVm.ParentCategory!);
            await _materialProfileService.SetMaterialProfileIsFavorite(materialProfile, editDialogVm.IsFavorite);
                
            MaterialProfileSelectionFilterVm.AddAndSelectMaterialProfile(materialProfile, editDialogVm.ParentCategory, editDialogVm.IsFavorite);
        
            break;   
        }
    }
    
    [RelayCommand(CanExecute = nameof(MaterialProfileIsSelected))]
    private async Task EditMaterialProfile()
    {
        // Guards direct execution when nothing is selected, since CanExecute is not rechecked by a
        // direct call.
        if (SelectedMaterialProfile is null) return;
        
        var materialProfile = (MaterialProfileEntity?)null;
        var category = (Category?)null;
        var isFavorite = false;
        
        while (true)
        {
            var editDialogVm = _editDialogVmFactory.Create();
            editDialogVm.MaterialProfile = materialProfile?.GetDeepCopy() ?? SelectedMaterialProfile!.MaterialProfile.GetDeepCopy();
            // The stored category is re-read on every pass and later decides whether a category
            // write is needed at all.
            var storedCategory = await _materialProfileService.GetMaterialProfileCategoryAsync(SelectedMaterialProfile!.MaterialProfile);
            editDialogVm.ParentCategory = category ?? storedCategory;
            // On the first pass isFavorite is false, so the node's flag is shown. After a rejected
            // pass the OR keeps the box checked whenever the node is already a favorite, even if
            // the user cleared it.
            editDialogVm.IsFavorite = isFavorite || SelectedMaterialProfile.Favorite;
            await _dialogService.ShowDialogAsync(editDialogVm);

            if (editDialogVm.Result is MessageBoxDialogResult.Cancel) break;

            materialProfile = editDialogVm.MaterialProfile;
            category = editDialogVm.ParentCategory;
            isFavorite = editDialogVm.IsFavorite;
            var parentCategory = editDialogVm.ParentCategory;
                
            if (!await VerifyMaterialProfileEdit(materialProfile, parentCategory)) continue;
            
            await MaterialProfileSelectionFilterVm.PopulateCategoryListAsync();

            // Only changed parts are written: the category when none was stored or its Guid
            // differs, the favorite flag when it differs from the node, and the entity when
            // ValuesEqual reports a difference. An unchanged dialog therefore writes nothing.
            if(storedCategory is null || storedCategory.Guid != parentCategory.Guid)
                await _materialProfileService.SetMaterialProfileCategoryAsync(materialProfile, parentCategory);
            
            if (SelectedMaterialProfile!.Favorite != editDialogVm.IsFavorite)
                await _materialProfileService.SetMaterialProfileIsFavorite(materialProfile, editDialogVm.IsFavorite);
            
            if (!MaterialProfileData.ValuesEqual(materialProfile, SelectedMaterialProfile.MaterialProfile))
                await _materialProfileService.UpdateMaterialProfileAsync(materialProfile);
            
            // The filter's node is updated and reselected, which raises the selection change
            // handled above.
            MaterialProfileSelectionFilterVm.UpdateAndSelectMaterialProfile(materialProfile, parentCategory, editDialogVm.IsFavorite);
            
            break;   
        }
    }
    
    /// <summary>
    /// Returns whether a profile is selected and, as a side effect, sets the favorite label:
    /// "Remove Favorite" with the Cancel icon for a favorite, "Favorite" with the CheckBold icon
    /// otherwise, and empty strings when nothing is selected.
    /// </summary>
    private bool MaterialProfileIsSelected()
    {
        if (SelectedMaterialProfile is null)
        {
            FavoriteToggleText = string.Empty;
            FavoriteIconKey = string.Empty;
            return false;
        }
        
        if (SelectedMaterialProfile.Favorite)
        {
            FavoriteIconKey = nameof(LucideKey.Cancel);
            FavoriteToggleText = "Remove Favorite";
        }
        else
        {
            FavoriteToggleText = "Favorite";    
            FavoriteIconKey = nameof(LucideKey.CheckBold);
        }
        
        return SelectedMaterialProfile is not null;
    }
    
    [RelayCommand(CanExecute = nameof(MaterialProfileIsSelected))]
    private async Task DeleteMaterialProfile()
    {
        if (SelectedMaterialProfile is null) return;
        
        // Only an explicit Cancel result aborts; any other result deletes the profile from the
        // service and then removes it from the filter's list.
        var result = await _dialogService.ShowMessage(
            "Are you sure you want to delete this profile?",
            SelectedMaterialProfile.MaterialProfile.FullDescription,
            "Okay", "Cancel", true);

        if (result is MessageBoxDialogResult.Cancel) return;
        
        await _materialProfileService.DeleteMaterialProfileAsync(SelectedMaterialProfile.MaterialProfile);
        MaterialProfileSelectionFilterVm.RemoveMaterialProfile(SelectedMaterialProfile.MaterialProfile);
    }

    [RelayCommand]
    private void ClearAllFilters()
    {
        MaterialProfileSelectionFilterVm.ClearAllFilters();
    }
    
    [RelayCommand]
    private async Task NewCategory()
    {
        // CanExecute is checked with null, but execution passes the selected category, so a new
        // category can be placed under the current one.
        if (MaterialProfileSelectionFilterVm.CategorySelectionVm.NewCategoryCommand.CanExecute(null))
            await MaterialProfileSelectionFilterVm.CategorySelectionVm.NewCategoryCommand.ExecuteAsync(SelectedMaterialProfileCategory);
    }
    
    [RelayCommand(CanExecute = nameof(CanEditCategory))]
    private async Task EditCategory()
    {
        if (MaterialProfileSelectionFilterVm.CategorySelectionVm.EditCategoryCommand.CanExecute(null))
            await MaterialProfileSelectionFilterVm.CategorySelectionVm.EditCategoryCommand.ExecuteAsync(null);
    }
    
    private bool CategoryIsSelected() => SelectedMaterialProfileCategory is not null;
    private bool CanEditCategory() => MaterialProfileSelectionFilterVm.CategorySelectionVm.EditCategoryCommand.CanExecute(null);
    
    [RelayCommand(CanExecute = nameof(CanDeleteCategory))]
    private async Task DeleteCategory()
    {
        if (MaterialProfileSelectionFilterVm.CategorySelectionVm.DeleteCategoryCommand.CanExecute(null))
            await MaterialProfileSelectionFilterVm.CategorySelectionVm.DeleteCategoryCommand.ExecuteAsync(null);
    }
    
    private bool CanDeleteCategory() => MaterialProfileSelectionFilterVm.CategorySelectionVm.DeleteCategoryCommand.CanExecute(null);
    
    /// <summary>
    /// Returns false after showing an error for the first failed rule. The parent category's Path
    /// must be non-empty and start with "Profile" under ordinal, case-sensitive comparison, and the
    /// Description must be non-empty.
    /// </summary>
    private async Task<bool> VerifyMaterialProfileEdit(MaterialProfileEntity materialProfile, Category? parentCategory)
    {
        if (string.IsNullOrEmpty(parentCategory?.Path) || !parentCategory.Path.StartsWith("Profile", StringComparison.Ordinal))
        {
            await _dialogService.ShowMessage("Error", $"Profile must have a parent category.", "Okay", "Cancel");
            return false;
        }
        
        if (string.IsNullOrEmpty(materialProfile.Description))
        {
            await _dialogService.ShowMessage("Error", "Profile nominal size must not be empty.", "Okay", "Cancel");
            return false;
        }
        
        // A search on Description finds candidates, which are then matched on FullDescription
        // ignoring case. Matches with the same Guid are skipped, so when editing, a profile whose
        // FullDescription is unchanged does not conflict with itself, while a different profile
        // whose FullDescription differs only in case is still rejected.
        if ((await _materialProfileService.SearchMaterialProfilesAsync(materialProfile.Description))
            .Where(x => string.Equals(x.Entity.FullDescription, materialProfile.FullDescription, StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault(x => x.Entity.Guid != materialProfile.Guid) is not null)
        {
            await _dialogService.ShowMessage("Error", $"Profile with description {materialProfile.Description} already exists.", "Okay", "Cancel");
            return false;
        }
        
        return true;
    }
    
    [RelayCommand(CanExecute = nameof(MaterialProfileIsSelected))]
    private async Task ToggleFavorite()
    {
        if (SelectedMaterialProfile is null) return;
        
        // The node's flag is flipped before it is persisted, so the UI shows the new state even
        // while the service call is pending.
        SelectedMaterialProfile.Favorite = !SelectedMaterialProfile.Favorite;
        await _materialProfileService.SetMaterialProfileIsFavorite(SelectedMaterialProfile.MaterialProfile,
            SelectedMaterialProfile.Favorite);
        
        // Re-evaluating CanExecute reruns MaterialProfileIsSelected, which swaps the toggle's text
        // and icon to match the new flag.
        ToggleFavoriteCommand.NotifyCanExecuteChanged();
    }
}
