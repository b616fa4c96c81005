/*
 * Drives the material profile management screen. It wraps a selection/filter view model that owns
 * the category tree and the selected profile, and it exposes commands to create, edit, delete and
 * favorite profiles and to manage categories. Selection changes on the filter view model are
 * turned into CanExecute notifications, so buttons enable and disable as the user picks a profile
 * or category. Create and edit open a dialog in a loop: each submission is validated, and on
 * failure the dialog reopens with the user's last input until validation passes or the user
 * cancels. Changes are written through the profile service first, and only then is the filter view
 * model updated so the list shows the stored state.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Domain.Common;
using Solsarel.M50.Desktop.Tech;
using Solsarel.M50.Desktop.ViewModels.Dialogs;

namespace Solsarel.M50.Desktop.ViewModels;

public partial class MaterialProfileManagementVm : ViewModelBase
{
    /// <summary>
    /// Used to search for duplicates, insert, update and delete profiles, and to read and write a
    /// profile's category and favorite flag.
    /// </summary>
    private readonly IMaterialProfileService _materialProfileService;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Produces a fresh dialog view model for every dialog opening, including each retry inside the
    /// create and edit loops.
    /// </summary>
    private readonly IFactory<MaterialProfileEditDialogVm> _editDialogVmFactory;

    /// <summary>
    /// Both selection properties read through to the filter view model on every access, so they
    /// always reflect its current selection and are never cached here.
    /// </summary>
    private MaterialProfileEntityNode? SelectedMaterialProfile => MaterialProfileSelectionFilterVm.SelectedMaterialProfileNode;
    private Category? SelectedMaterialProfileCategory => MaterialProfileSelectionFilterVm.SelectedCategoryNode?.Category;
    /// <summary>
    /// Created once in the constructor; this class forwards bind, unbind, activate and deactivate
    /// calls to it.
    /// </summary>
    public MaterialProfileSelectionFilterVm MaterialProfileSelectionFilterVm { get; }

    /// <summary>
    /// Label and icon key for the favorite toggle button, kept current as a side effect of
    /// MaterialProfileIsSelected and empty when no profile is selected.
    /// </summary>
    [ObservableProperty]
    private string _favoriteToggleText = string.Empty;

    [ObservableProperty] 
    private string _favoriteIconKey = string.Empty;

    public MaterialProfileManagementVm(IMaterialProfileService materialProfileService, IDialogService dialogService, IFactory<MaterialProfileSelectionFilterVm> materialProfileSelectionFilterVmFactory, IFactory<MaterialProfileEditDialogVm> editDialogVmFactory)
    {
        _materialProfileService = materialProfileService;
        _materialProfileService = materialProfileService;
        _dialogService = dialogService;
        _editDialogVmFactory = editDialogVmFactory;

        MaterialProfileSelectionFilterVm = materialProfileSelectionFilterVmFactory.Create();
    }

    /// <summary>
    /// The handler is attached only after the child is bound, and UnbindView detaches it before
    /// unbinding the child, so command refreshes stop once the view is gone.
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
    /// Activation runs base first and then the child, and deactivation runs in the reverse order.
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

    #region Toggle Buttons Enable/Disable

    /// <summary>
    /// Only two property names matter: a profile selection change refreshes edit, delete and
    /// favorite, and a category selection change refreshes create and the category edit and delete
    /// commands. All other properties are ignored.
    /// </summary>
    private void MaterialSelectionFilterVmOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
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
        }   
    }

    /// <summary>
    /// Serves as CanExecute for edit, delete and toggle favorite, and also refreshes the favorite
    /// button. Every NotifyCanExecuteChanged on those commands therefore updates the label too. For
    /// example, a favorite profile gives "Remove Favorite" with the "Cancel" icon.
    /// </summary>
    private bool MaterialProfileIsSelected()
    {
        if (SelectedMaterialProfile == null)
        {
            FavoriteToggleText = string.Empty;
            FavoriteIconKey = string.Empty;
            return false;
        }

        if (SelectedMaterialProfile.Favorite)
        {
            FavoriteIconKey = "Cancel";
            FavoriteToggleText = "Remove Favorite"; 
        }
        else
        {
            FavoriteToggleText = "Favorite";
            FavoriteIconKey = "CheckBold";
        }
        return SelectedMaterialProfile != null;
    }

    private bool CategoryIsSelected() => SelectedMaterialProfileCategory != null;
    /// <summary>
    /// Whether a category can be edited or deleted is decided by the category selection view
    /// model's own commands, so those rules live there.
    /// </summary>
    private bool CanEditCategory() => MaterialProfileSelectionFilterVm.CategorySelectionVm.EditCategoryCommand.CanExecute(null);
    private bool CanDeleteCategory() => MaterialProfileSelectionFilterVm.CategorySelectionVm.DeleteCategoryCommand.CanExecute(null);

    #endregion
    /// <summary>
    /// Shows an error for the first rule that fails and returns false, which makes the callers
    /// reopen the dialog. The parent path must start with "Profile" (ordinal, case-sensitive), the
    /// description must be non-empty, and no other profile may share the full description.
    /// </summary>
    private async Task<bool> VerifyMaterialProfileEdit(MaterialProfileEntity materialProfile, Category? parentCategory)
    {
        if(string.IsNullOrEmpty(parentCategory?.Path) || !parentCategory.Path.StartsWith("Profile", StringComparison.Ordinal))
        {
            await _dialogService.ShowMessage("Error", "Profile must have a parent category.", "Okay", "Cancel", false);
            return false;
        }
        if (string.IsNullOrEmpty(materialProfile.Description))
        {
            await _dialogService.ShowMessage("Error", "Profile nominal size must not be empty.", "Okay", "Cancel", false);
            return false;
        }

        // The search narrows candidates by description, then full descriptions are compared
        // ignoring case, so "abc" and "ABC" count as duplicates. The Guid filter excludes the
        // profile itself, so saving an edit without renaming passes.
        var existingMaterialProfiles  = await _materialProfileService.SearchMaterialProfilesAsync(materialProfile.Description, null, false);
        var count = existingMaterialProfiles.Where(x => string.Equals(x.Entity.FullDescription, materialProfile.FullDescription, StringComparison.OrdinalIgnoreCase))
            .Where(x=> x.Entity.Guid != materialProfile.Guid).FirstOrDefault();

        if (count != null)
        {
            await _dialogService.ShowMessage("Error", $"Profile with description {materialProfile.Description} already exists.", "Okay", "Cancel", false);
            return false;
        }
        return true;
    }

    [RelayCommand(CanExecute = nameof(CategoryIsSelected))]
    private async Task CreateMaterialProfile()
    {
        // These keep the user's last submission across loop passes, so a failed validation reopens
        // the dialog with what they entered rather than blank fields.
        MaterialProfileEntity? materialProfile = null;
        Category? parentCategory = null;
        var isFavorite = false;

        while (true)
        {
            var vm = _editDialogVmFactory.Create();
            // On a retry the dialog gets a deep copy of the last submission, so it edits its own
            // instance. On the first pass it gets a new entity with empty strings.
            vm.MaterialProfile = (materialProfile != null ? Solsarel.Domain.Common.MaterialProfileData.GetDeepCopy(materialProfile) : null)
                ?? new MaterialProfileEntity
                {
                    Description = string.Empty,
                    DimensionDescription = string.Empty,
                    EncodedProfile = string.Empty
                };
            // On the first pass the parent defaults to the category currently selected in the
            // tree.
            vm.ParentCategory = parentCategory ?? SelectedMaterialProfileCategory;
            vm.IsFavorite = isFavorite;

            // Any result other than Cancel is treated as confirmation and goes on to validation.
            await _dialogService.ShowDialogAsync(vm);
            if(vm.Result == MessageBoxDialogResult.Cancel)
                return;

            materialProfile = vm.MaterialProfile;
            parentCategory = vm.ParentCategory;
            isFavorite = vm.IsFavorite;
            if(!await VerifyMaterialProfileEdit(materialProfile, vm.ParentCategory))
                continue;

            await MaterialProfileSelectionFilterVm.PopulateCategoryListAsync();

            // Save to database
            await _materialProfileService.InsertMaterialProfileAsync(materialProfile);
            // The category and favorite flag are written only after the insert, against the newly
            // inserted profile.
            await _materialProfileService.SetMaterialProfileCategoryAsync(materialProfile, parentCategory);
            await _materialProfileService.SetMaterialProfileIsFavorite(materialProfile, vm.IsFavorite);
            
            // The list is updated only after the service calls finish, and the new profile becomes
            // the selection.
            MaterialProfileSelectionFilterVm.AddAndSelectMaterialProfile(materialProfile, vm.ParentCategory, vm.IsFavorite);
            return;
        }
    }

    [RelayCommand(CanExecute = nameof(MaterialProfileIsSelected))]
    private async Task EditMaterialProfile()
    {
        // The command may still be executed directly, so the selection is checked again here.
        if (SelectedMaterialProfile == null)
            return;

        MaterialProfileEntity? editedMaterialProfile = null;
        Category? editedParentCategory = null;
        var editedIsFavorite = false;

        while (true)
        {
            var vm = _editDialogVmFactory.Create();
            // On the first pass a deep copy of the selected profile is edited, so the node shown
            // in the list stays unchanged until the save. On a retry the dialog gets a copy of the
            // last submission.
            vm.MaterialProfile = (editedMaterialProfile != null ? Solsarel.Domain.Common.MaterialProfileData.GetDeepCopy(editedMaterialProfile) : null)
                ?? Solsarel.Domain.Common.MaterialProfileData.GetDeepCopy(SelectedMaterialProfile.MaterialProfile);

            // The stored category is fetched on each pass. It is the dialog's default and is also
            // compared later to decide whether a category write is needed.
            var parentCategory = await _materialProfileService.GetMaterialProfileCategoryAsync(SelectedMaterialProfile.MaterialProfile);
            vm.ParentCategory = editedParentCategory ?? parentCategory;
            vm.IsFavorite = editedIsFavorite || SelectedMaterialProfile.Favorite;

            await _dialogService.ShowDialogAsync(vm);
            if (vm.Result == MessageBoxDialogResult.Cancel)
                return;

            var materialProfile = vm.MaterialProfile;
            editedMaterialProfile = materialProfile;
            editedParentCategory = vm.ParentCategory;
            editedIsFavorite = vm.IsFavorite;
            var newParentCategory = vm.ParentCategory;
            if (!await VerifyMaterialProfileEdit(materialProfile, newParentCategory))
                continue;

            // Update changes in database
            await MaterialProfileSelectionFilterVm.PopulateCategoryListAsync();

            // newParentCategory is non-null here because validation rejects an empty parent path.
            // The category is written only when none was stored or its Guid differs.
            if (parentCategory == null || parentCategory.Guid != newParentCategory!.Guid)
                await _materialProfileService.SetMaterialProfileCategoryAsync(materialProfile, newParentCategory);
            // Compared against the node's flag, so the favorite flag is written only when the user
            // changed it.
            if(SelectedMaterialProfile.Favorite != vm.IsFavorite)
                await _materialProfileService.SetMaterialProfileIsFavorite(materialProfile, vm.IsFavorite);
            // Profile values are written only when they differ from the selected node's copy, so
            // moving a profile to another category alone issues no update.
            if(!Solsarel.Domain.Common.MaterialProfileData.ValuesEqual(materialProfile, SelectedMaterialProfile.MaterialProfile))
                await _materialProfileService.UpdateMaterialProfileAsync(materialProfile);
            
            // Updates the list and selects the profile only after all writes are done.
            MaterialProfileSelectionFilterVm.UpdateAndSelectMaterialProfile(materialProfile, newParentCategory, vm.IsFavorite);
            return;
        }
    }

    [RelayCommand(CanExecute = nameof(MaterialProfileIsSelected))]
    private async Task DeleteMaterialProfile()
    {
        if (SelectedMaterialProfile == null)
            return;

        // The confirmation shows the profile's full description as its message.
        var result = await _dialogService.ShowMessage(
            "Are you sure you want to delete this profile?",
            SelectedMaterialProfile.MaterialProfile.FullDescription,
            "Okay",
            "Cancel",
            true);
        if (result == MessageBoxDialogResult.Cancel)
            return;

        // The profile is removed from the store first and from the list second. Both calls read
        // SelectedMaterialProfile through the filter view model.
        await _materialProfileService.DeleteMaterialProfileAsync(SelectedMaterialProfile.MaterialProfile);
        MaterialProfileSelectionFilterVm.RemoveMaterialProfile(SelectedMaterialProfile.MaterialProfile);
    }

    [RelayCommand]
    private void ClearAllFilters()
    {
        MaterialProfileSelectionFilterVm.ClearAllFilters();
    }

    /// <summary>
    /// This command has no CanExecute of its own; the check is done on the category command. Unlike
    /// edit and delete, it passes the selected category as its argument.
    /// </summary>
    [RelayCommand]
    private async Task NewCategory()
    {
        if (MaterialProfileSelectionFilterVm.CategorySelectionVm.NewCategoryCommand.CanExecute(null))
            await MaterialProfileSelectionFilterVm.CategorySelectionVm.NewCategoryCommand.ExecuteAsync(SelectedMaterialProfileCategory);
    }

    [RelayCommand(CanExecute = nameof(CanEditCategory))]
    private async Task EditCategory()
    {
        if (MaterialProfileSelectionFilterVm.CategorySelectionVm.EditCategoryCommand.CanExecute(null))
            await MaterialProfileSelectionFilterVm.CategorySelectionVm.EditCategoryCommand.ExecuteAsync(null);
    }

    [RelayCommand(CanExecute = nameof(CanDeleteCategory))] 
    private async Task DeleteCategory()
    {
        if (MaterialProfileSelectionFilterVm.CategorySelectionVm.DeleteCategoryCommand.CanExecute(null))
            await MaterialProfileSelectionFilterVm.CategorySelectionVm.DeleteCategoryCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Flips the node's flag, writes it, and then raises the notification so
    /// MaterialProfileIsSelected runs again and swaps the button text and icon.
    /// </summary>
    [RelayCommand(CanExecute = nameof(MaterialProfileIsSelected))] 
    private async Task ToggleFavorite()
    {
        if (SelectedMaterialProfile == null)
            return;
        
        SelectedMaterialProfile.Favorite = !SelectedMaterialProfile.Favorite;
        await _materialProfileService.SetMaterialProfileIsFavorite(SelectedMaterialProfile.MaterialProfile, SelectedMaterialProfile.Favorite);
        ToggleFavoriteCommand.NotifyCanExecuteChanged();
    }
}
