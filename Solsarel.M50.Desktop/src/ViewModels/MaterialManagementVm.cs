/*
 * Drives a material management screen built around a child MaterialSelectionFilterVm, which owns
 * the material and category selection that this class only reads through SelectedMaterial and
 * SelectedMaterialCategory. The view binds it, then activates it, and the child is bound,
 * activated and later unwound in mirrored order. Selection changes reported by the child's
 * PropertyChanged re-evaluate command availability. Create and edit reopen a dialog until the
 * input passes VerifyMaterialEdit or the user cancels, then persist through IMaterialService and
 * update the child's list. Category commands forward to the child's CategorySelectionVm.
 */
using System;
using System.ComponentModel;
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

public partial class MaterialManagementVm : ViewModelBase
{
    private readonly IMaterialService _materialService;
    private readonly IDialogService _dialogService;
    private readonly IFactory<MaterialEditDialogVm> _editDialogVmFactory;

    public MaterialSelectionFilterVm MaterialSelectionFilterVm { get; }

    /// <summary>
    /// Both selection properties are computed from the child and raise no change notifications of
    /// their own, so command availability is refreshed in
    /// MaterialSelectionFilterVmOnPropertyChanged.
    /// </summary>
    public MaterialNode? SelectedMaterial => MaterialSelectionFilterVm.SelectedMaterialNode;
    public Category? SelectedMaterialCategory => MaterialSelectionFilterVm.SelectedCategoryNode?.Category;

    /// <summary>
    /// Both labels are written only as a side effect of MaterialIsSelected, so they change whenever
    /// the material commands' CanExecute is evaluated.
    /// </summary>
    [ObservableProperty] private string _favoriteToggleText = string.Empty;
    [ObservableProperty] private string _favoriteIconKey = string.Empty;

    public MaterialManagementVm(
        IMaterialService materialService,
        IDialogService dialogService,
        IFactory<MaterialSelectionFilterVm> materialSelectionFilterVmFactory,
        IFactory<MaterialEditDialogVm> editDialogVmFactory
    )
    {
        _materialService = materialService;
        _dialogService = dialogService;
        _editDialogVmFactory = editDialogVmFactory;

        // The child is created once per instance and kept for its whole lifetime.
        MaterialSelectionFilterVm = materialSelectionFilterVmFactory.Create();
    }

    public override void BindView()
    {
        base.BindView();

        MaterialSelectionFilterVm.BindView();
        // UnbindView detaches this handler before unbinding the child, mirroring the order used
        // here.
        MaterialSelectionFilterVm.PropertyChanged += MaterialSelectionFilterVmOnPropertyChanged;
    }

    public override void UnbindView()
    {
        MaterialSelectionFilterVm.PropertyChanged -= MaterialSelectionFilterVmOnPropertyChanged;
        MaterialSelectionFilterVm.UnbindView();

        base.UnbindView();
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        await MaterialSelectionFilterVm.OnActivatedAsync();
    }

    public override async Task OnDeactivatedAsync()
    {
        // Deactivation runs in reverse of OnActivatedAsync: child first, then base.
        await MaterialSelectionFilterVm.OnDeactivatedAsync();
        await base.OnDeactivatedAsync();
    }

    private void MaterialSelectionFilterVmOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the two selection properties matter; every other property name is ignored.
        switch (e.PropertyName)
        {
            case nameof(MaterialSelectionFilterVm.SelectedMaterialNode):
                EditMaterialCommand.NotifyCanExecuteChanged();
                DeleteMaterialCommand.NotifyCanExecuteChanged();
                ToggleFavoriteCommand.NotifyCanExecuteChanged();
                break;
            case nameof(MaterialSelectionFilterVm.SelectedCategoryNode):
                CreateMaterialCommand.NotifyCanExecuteChanged();

                EditCategoryCommand.NotifyCanExecuteChanged();
                DeleteCategoryCommand.NotifyCanExecuteChanged();
                break;
        }
    }

    /// <summary>
    /// Serves as CanExecute for the edit, delete and favorite commands and also sets the favorite
    /// label and icon. For example, a selected favorite gives "Remove Favorite" with "Cancel", and
    /// no selection clears both and disables the commands.
    /// </summary>
    private bool MaterialIsSelected()
    {
        if (SelectedMaterial == null)
        {
            FavoriteToggleText = string.Empty;
            FavoriteIconKey = string.Empty;
            return false;
        }

        if (SelectedMaterial.Favorite)
        {
            FavoriteIconKey = "Cancel";
            FavoriteToggleText = "Remove Favorite";
        }
        else
        {
            FavoriteToggleText = "Favorite";
            FavoriteIconKey = "CheckBold";
        }

        return SelectedMaterial != null;
    }

    /// <summary>
    /// Enables CreateMaterial, so the first dialog in CreateMaterial always receives a selected
    /// category.
    /// </summary>
    private bool CategoryIsSelected() => SelectedMaterialCategory != null;

    /// <summary>
    /// Edit and delete availability mirror the child's category commands, and the forwarding
    /// commands check CanExecute again before running them.
    /// </summary>
    private bool CanEditCategory() => MaterialSelectionFilterVm.CategorySelectionVm.EditCategoryCommand.CanExecute(null);

    private bool CanDeleteCategory() => MaterialSelectionFilterVm.CategorySelectionVm.DeleteCategoryCommand.CanExecute(null);
    /// <summary>
    /// Runs three checks in order, shows an error for the first that fails and returns false. The
    /// parent path must start with "Material" under a case-sensitive ordinal comparison, so
    /// "material" fails. The name must be non-empty, though whitespace passes. No search result for
    /// the name may carry another Guid, which lets an edited material keep its own name.
    /// </summary>
    private async Task<bool> VerifyMaterialEdit(Material material, Category? parentCategory)
    {
        if (string.IsNullOrEmpty(parentCategory?.Path) || !parentCategory.Path.StartsWith("Material",
                StringComparison.Ordinal))
        {
            await _dialogService.ShowMessage("Error", "Material must have a parent category.");
            return false;
        }

        if (string.IsNullOrEmpty(material.Name))
        {
            await _dialogService.ShowMessage("Error", "Material name must not be empty.");
            return false;
        }

        var materials = await _materialService.SearchMaterialsAsync(material.Name);
        if (materials.FirstOrDefault(x => x.Entity.Guid != material.Guid) != null)
        {
            await _dialogService.ShowMessage("Error", "Material with name " + material.Name + " already exists.");
            return false;
        }

        return true;
    }

    [RelayCommand(CanExecute = nameof(CategoryIsSelected))]
    private async Task CreateMaterial()
    {
        // These hold the last dialog input, so after a failed check the dialog reopens with what
        // the user typed instead of a blank form.
        Material? currentMaterial = null;
        Category? currentCategory = null;
        var currentIsFavorite = false;
        while (true)
        {
            var dialogVm = _editDialogVmFactory.Create();
            // Each pass gives the dialog a deep copy, so edits in a cancelled pass never touch
            // currentMaterial.
            dialogVm.Material = currentMaterial?.GetDeepCopy() ?? new Material { Name = string.Empty, Notes = string.Empty };
            dialogVm.ParentCategory = currentCategory ?? SelectedMaterialCategory!;
            dialogVm.IsFavorite = currentIsFavorite;

            await _dialogService.ShowDialogAsync(dialogVm);
            // Cancel discards everything; any other result goes on to validation.
            if (dialogVm.Result == MessageBoxDialogResult.Cancel)
                return;

            var material = dialogVm.Material;

            currentMaterial = material;
            currentCategory = dialogVm.ParentCategory;
            currentIsFavorite = dialogVm.IsFavorite;

            if (!await VerifyMaterialEdit(material, dialogVm.ParentCategory))
                continue;

            // The material is inserted before its category and favorite flag are set, and only
            // then is it added to the list and selected.
            await MaterialSelectionFilterVm.PopulateCategoryListAsync();
            await _materialService.InsertMaterialAsync(material);
            await _materialService.SetMaterialCategoryAsync(material, dialogVm.ParentCategory);
            await _materialService.SetMaterialIsFavorite(material, dialogVm.IsFavorite);
            MaterialSelectionFilterVm.AddAndSelectMaterial(material, dialogVm.ParentCategory, dialogVm.IsFavorite);
            break;
        }
    }

    [RelayCommand(CanExecute = nameof(MaterialIsSelected))]
    private async Task EditMaterial()
    {
        if (SelectedMaterial == null)
            return;

        Material? currentMaterial = null;
        Category? currentCategory = null;
        bool? currentIsFavorite = null;
        while (true)
        {
            var dialogVm = _editDialogVmFactory.Create();
            // The first pass copies the selected material, so SelectedMaterial.Material stays
            // unchanged for the ValuesEqual comparison below.
            dialogVm.Material = currentMaterial?.GetDeepCopy() ?? SelectedMaterial.Material.GetDeepCopy();

            // If the service returns null, ParentCategory is null and VerifyMaterialEdit rejects
            // it as lacking a parent category.
            var category = await _materialService.GetMaterialCategoryAsync(dialogVm.Material);
            dialogVm.ParentCategory = currentCategory ?? category!;
            dialogVm.IsFavorite = currentIsFavorite ?? SelectedMaterial.Favorite;

            await _dialogService.ShowDialogAsync(dialogVm);
            if (dialogVm.Result == MessageBoxDialogResult.Cancel)
                return;

            var material = dialogVm.Material;

            currentMaterial = material;
            currentCategory = dialogVm.ParentCategory;
            currentIsFavorite = dialogVm.IsFavorite;
            var newCategory = dialogVm.ParentCategory;

            if (!await VerifyMaterialEdit(material, newCategory))
                continue;

            await MaterialSelectionFilterVm.PopulateCategoryListAsync();

            // Only changed parts are written: the category when none was stored or its Guid
            // differs, the favorite flag when it differs from the node, and the material row when
            // ValuesEqual reports a difference.
            if (category == null || category.Guid != newCategory.Guid)
                await _materialService.SetMaterialCategoryAsync(material, newCategory);

            if (SelectedMaterial.Favorite != dialogVm.IsFavorite)
                await _materialService.SetMaterialIsFavorite(material, dialogVm.IsFavorite);

            if (!MaterialData.ValuesEqual(material, SelectedMaterial.Material))
                await _materialService.UpdateMaterialAsync(material);

            MaterialSelectionFilterVm.UpdateAndSelectMaterial(material, newCategory, dialogVm.IsFavorite);
            break;
        }
    }

    [RelayCommand(CanExecute = nameof(MaterialIsSelected))]
    private async Task DeleteMaterial()
    {
        if (SelectedMaterial == null)
            return;

        // The question is the dialog title and the material name is its message. Any result other
        // than Cancel deletes the material.
        var dialogResult =
            await _dialogService.ShowMessage("Are you sure you want to delete this material?",
                SelectedMaterial.Material.Name,
                cancelVisible: true);
        if (dialogResult == MessageBoxDialogResult.Cancel)
            return;

        // The material is deleted in the service first and then removed from the child's list.
        await _materialService.DeleteMaterialAsync(SelectedMaterial.Material);
        MaterialSelectionFilterVm.RemoveMaterial(SelectedMaterial.Material);
    }

    /// <summary>
    /// This command has no CanExecute predicate and checks the child's command instead. It passes
    /// the selected category, which can be null, as the argument.
    /// </summary>
    [RelayCommand]
    private async Task NewCategory()
    {
        if (MaterialSelectionFilterVm.CategorySelectionVm.NewCategoryCommand.CanExecute(null))
            await MaterialSelectionFilterVm.CategorySelectionVm.NewCategoryCommand.ExecuteAsync(SelectedMaterialCategory!);
    }

    [RelayCommand(CanExecute = nameof(CanEditCategory))]
    private async Task EditCategory()
    {
        if (!MaterialSelectionFilterVm.CategorySelectionVm.EditCategoryCommand.CanExecute(null))
            return;

        await MaterialSelectionFilterVm.CategorySelectionVm.EditCategoryCommand.ExecuteAsync(null);
    }

    [RelayCommand(CanExecute = nameof(CanDeleteCategory))]
    private async Task DeleteCategory()
    {
        if (MaterialSelectionFilterVm.CategorySelectionVm.DeleteCategoryCommand.CanExecute(null))
            await MaterialSelectionFilterVm.CategorySelectionVm.DeleteCategoryCommand.ExecuteAsync(null);
    }

    [RelayCommand(CanExecute = nameof(MaterialIsSelected))]
    private async Task ToggleFavorite()
    {
        if (SelectedMaterial == null)
            return;

        // The node is flipped first so the service receives the new value.
        SelectedMaterial.Favorite = !SelectedMaterial.Favorite;

        await _materialService.SetMaterialIsFavorite(SelectedMaterial.Material, SelectedMaterial.Favorite);

        // Re-evaluating MaterialIsSelected rewrites the toggle text and icon for the new favorite
        // state.
        ToggleFavoriteCommand.NotifyCanExecuteChanged();
    }
}
