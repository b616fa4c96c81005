/*
 * Edits a MaterialProfileEntity: its nominal size text, a category chosen through a separate
 * selection dialog, and its profile shape through ProfileEditVm. Changes from the size box or from
 * ProfileEditVm's events are written into the entity, and the read-only description box is then
 * recomputed from FullDescription. Activation fills the text boxes first, then activates
 * ProfileEditVm and loads the entity's encoded profile into it. As in the material dialog,
 * _blockVmUpdates stops writes back to the entity while boxes are being filled.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Domain.Common;
using Solsarel.Domain.MaterialProfiles;
using Solsarel.Gui.Avalonia.Controls;
using System.Threading.Tasks;
using VirtualKeyboard = Solsarel.Gui.Avalonia.VirtualKeyboard;

namespace Solsarel.M50.Desktop.ViewModels.Dialogs;

public partial class MaterialProfileEditDialogVm: DialogViewModelBase
{
    private readonly IDialogService _dialogService;
    private readonly IFactory<CategorySelectionDialogVm> _categorySelectionDialogVmFactory;

    public MessageBoxDialogResult Result { get; private set; }
    public MaterialProfileEntity? MaterialProfile { get; set; }
    public ProfileEditVm ProfileEditVm { get; set; }
    public Category? ParentCategory { get; set; }
    public TitledTextBoxEntryVm NominalSizeVm { get; }
    public TitledTextBoxEntryVm FullDescriptionVm { get; }

    /// <summary>
    /// True only inside UpdateAllVms. All three change handlers return early while it is set.
    /// </summary>
    private bool _blockVmUpdates = false;
    
    [ObservableProperty]
    private string? _categorySummary;

    [ObservableProperty]
    private bool _isFavorite;


    public MaterialProfileEditDialogVm(IDialogService dialogService, IFactory<CategorySelectionDialogVm> categorySelectionDialogVmFactory, 
        IFactory<ProfileEditVm> profileEditVmFactory)
    {
        _dialogService = dialogService;
        _categorySelectionDialogVmFactory = categorySelectionDialogVmFactory;
        
        NominalSizeVm = new TitledTextBoxEntryVm
        {
            Title = "Nominal Size",
            VirtualKeyboardTag = new()
            {
                KeyboardType = VirtualKeyboard.VirtualKeyboardType.AlphaNumeric
            },
            CenterContent = false,
            ChangedCallback = OnNominalSizeChanged
        };
        
        // Has no ChangedCallback and is read-only; only UpdateAllVms and UpdateDescription assign
        // its value.
        FullDescriptionVm = new TitledTextBoxEntryVm
        {
            Title = "Description",
            VirtualKeyboardTag = new()
            {
                KeyboardType = VirtualKeyboard.VirtualKeyboardType.AlphaNumeric
            },
            CenterContent = false,
            IsReadOnly = true
        };
        
        ProfileEditVm = profileEditVmFactory.Create();
    }

    private void UpdateAllVms()
    {
        _blockVmUpdates = true;

        // With no entity every display field is blanked, and the flag is cleared before the early
        // return so later edits are not ignored.
        if (MaterialProfile is null)
        {
            NominalSizeVm.Value = string.Empty;
            CategorySummary = string.Empty;
            FullDescriptionVm.Value = string.Empty;
            IsFavorite = false;
            _blockVmUpdates = false;
            return;
        }
        
        // The "Nominal Size" box shows the entity's Description property, which
        // OnNominalSizeChanged writes back to.
        NominalSizeVm.Value = MaterialProfile.Description;
        // Null when no ParentCategory is set.
        CategorySummary = ParentCategory?.GetCategoryName();
        FullDescriptionVm.Value = MaterialProfile.FullDescription;

        _blockVmUpdates = false;
    }

    public override void BindView()
    {
        base.BindView();
        ProfileEditVm.BindView();
        
        ProfileEditVm.UnitsChanged += OnUnitsChanged;
        ProfileEditVm.ProfileParametersChanged += OnProfileParametersChanged;
    }

    public override void UnbindView()
    {
        ProfileEditVm.UnitsChanged -= OnUnitsChanged;
        ProfileEditVm.ProfileParametersChanged -= OnProfileParametersChanged;
        ProfileEditVm.UnbindView();
        
        base.UnbindView();
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
   
        // Loading the profile comes after UpdateAllVms has cleared the flag. Any UnitsChanged or
        // ProfileParametersChanged event raised during loading, while bound, therefore re-encodes
        // the profile and refreshes the description.
        UpdateAllVms();
        
        await ProfileEditVm.OnActivatedAsync();
        // A null string is passed when there is no MaterialProfile.
        ProfileEditVm.SetProfileFromEncodedString(MaterialProfile?.EncodedProfile);
    }

    public override async Task OnDeactivatedAsync()
    {
        await ProfileEditVm.OnDeactivatedAsync();
        await base.OnDeactivatedAsync();
    }

    [RelayCommand]
    private async Task SelectCategory()
    {
        // A fresh selection dialog is built on each call, rooted at "Profile" and preset with the
        // current category.
        var selectDialog = _categorySelectionDialogVmFactory.Create();
        selectDialog.RootCategory = "Profile";
        selectDialog.DefaultCategory = ParentCategory;
        await _dialogService.ShowDialogAsync(selectDialog);

        // Only Cancel is treated as a refusal; any other result adopts the selection and reruns
        // UpdateAllVms so CategorySummary shows the new name.
        if (selectDialog.Result == MessageBoxDialogResult.Cancel)
        {
            return;
        }
        
        ParentCategory = selectDialog.SelectedCategory;
        UpdateAllVms();
    }

    [RelayCommand]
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
    
    private void OnUnitsChanged(object? sender, string e)
    {
        if (_blockVmUpdates || MaterialProfile is null) return;
        // Both profile handlers re-encode the whole profile from ProfileEditVm, not just the
        // changed part, and then rebuild the description.
        MaterialProfile.EncodedProfile = ProfileEditVm.GetEncodedProfile();
        UpdateDescription();
    }

    private void OnProfileParametersChanged(object? sender, IProfile e)
    {
        if (MaterialProfile is null || _blockVmUpdates) return;
        MaterialProfile.EncodedProfile = ProfileEditVm.GetEncodedProfile();
        UpdateDescription();
    }
    
    private void OnNominalSizeChanged(string? obj)
    {
        if (MaterialProfile is null || _blockVmUpdates) return;
        // Null text is stored as an empty string before the combined description is refreshed.
        MaterialProfile.Description = obj ?? string.Empty;
        UpdateDescription();
    }

    /// <summary>
    /// Writes ProfileEditVm's dimension text into DimensionDescription, using an empty string when
    /// it returns null. It then shows the entity's FullDescription, or clears the box when there is
    /// no entity.
    /// </summary>
    private void UpdateDescription()
    {
        if (MaterialProfile is not null)
        {
            var description = ProfileEditVm.GetFullDimensionDescription() ?? string.Empty;
            MaterialProfile.DimensionDescription = description ?? "";
        }
        
        FullDescriptionVm.Value = MaterialProfile?.FullDescription ?? string.Empty;
    }
}
