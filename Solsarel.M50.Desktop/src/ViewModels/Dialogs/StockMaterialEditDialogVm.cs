/*
 * Edits a stock material entry in a dialog, writing each change back into the bound
 * MaterialProfileEntity as it happens. Picking a shape looks its name up in
 * ProfileCodeDefaults.ProfileNameToCodeMap, and the profile factory turns that code into an
 * IProfile. Setting ActiveProfile then builds a matching ProfileParametersVm, whose change events
 * re-encode the profile into the entity and refresh the description text. On activation
 * UpdateAllVms loads the entity into the controls. During that load the _blockVmUpdates flag keeps
 * the nominal-size, shape, units and parameter handlers from writing back. OK or Cancel is stored
 * in Result before the dialog closes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core.Dialog;
using Solsarel.Domain.Common;
using Solsarel.Domain.MaterialProfiles;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.Gui.Avalonia.VirtualKeyboard;

namespace Solsarel.M50.Desktop.ViewModels.Dialogs;

public partial class StockMaterialEditDialogVm : DialogViewModelBase
{
    private readonly IProfileParametersVmFactory _profileParametersVmFactory;
    private readonly IProfileFactory _profileFactory;
    /// <summary>
    /// While true, the nominal-size, shape, units and parameter handlers return early, so values
    /// pushed into the controls do not feed back into StockMaterial.
    /// </summary>
    private bool _blockVmUpdates;

    [ObservableProperty] private IProfile? _activeProfile;
    [ObservableProperty] private ProfileParametersVm? _activeProfileParametersVm;
    [ObservableProperty] private string? _selectedShape;
    [ObservableProperty] private string? _selectedUnits;

    public MessageBoxDialogResult Result { get; private set; }
    public MaterialProfileEntity? StockMaterial { get; set; }
    /// <summary>
    /// The empty first entry stands for no selection; for shapes, an empty value clears
    /// ActiveProfile in OnSelectedShapeChanged.
    /// </summary>
    public string[] AvailableUnits { get; } = ["", "IN", "MM"];
    public string[] AvailableShapes { get; } = ["", "Round", "Square", "Rectangular"];

    public TitledTextBoxEntryVm FullDescriptionVm { get; }
    public TitledTextBoxEntryVm NominalSizeVm { get; }

    public StockMaterialEditDialogVm(
        IProfileFactory profileFactory,
        IProfileParametersVmFactory profileParametersVmFactory)
    {
        _profileFactory = profileFactory;
        _profileParametersVmFactory = profileParametersVmFactory;

        // Read-only display of the entity's FullDescription, refreshed by UpdateDescription after
        // every edit.
        FullDescriptionVm = new TitledTextBoxEntryVm
        {
            Title = "Description",
            VirtualKeyboardTag = new VirtualKeyboardTag { KeyboardType = VirtualKeyboardType.FullAlpha },
            CenterContent = false,
            IsReadOnly = true,
        };

        // Typed text reaches OnNominalSizeChanged, which stores it in StockMaterial.Description.
        NominalSizeVm = new TitledTextBoxEntryVm
        {
            Title = "Nominal Size",
            VirtualKeyboardTag = new VirtualKeyboardTag { KeyboardType = VirtualKeyboardType.FullAlpha },
            ChangedCallback = OnNominalSizeChanged,
        };
    }

    /// <summary>
    /// Copies StockMaterial into the shape, units, nominal size and parameter controls. With no
    /// entity, it clears them and empties the description box.
    /// </summary>
    private void UpdateAllVms()
    {
        _blockVmUpdates = true;

        if (StockMaterial is null)
        {
            NominalSizeVm.Value = string.Empty;
            SelectedShape = string.Empty;
            SelectedUnits = string.Empty;
            OnSelectedShapeChanged(null);
            UpdateDescription();
            _blockVmUpdates = false;
            return;
        }

        NominalSizeVm.Value = StockMaterial.Description;
        // Assigning ActiveProfile runs OnActiveProfileChanged, which settles the units and creates
        // the parameters VM. If the dialog is active, it also binds and activates that VM.
        ActiveProfile = GetProfileForCode(StockMaterial.EncodedProfile);

        if (ActiveProfile is not null)
        {
            _blockVmUpdates = true;
            // Reverse lookup from the profile's type code to a shape name. If no entry matches,
            // FirstOrDefault yields a default pair whose Key is null, so SelectedShape becomes
            // null.
            var profileType = ProfileCodeDefaults.ProfileNameToCodeMap
                .FirstOrDefault(x => x.Value == ActiveProfile.ProfileTypeCode);
            SelectedShape = profileType.Key;
            SelectedUnits = ActiveProfile.ProfileLengthUnitAbbreviation;
            _blockVmUpdates = false;
        }

        OnProfileParametersChanged(this, ActiveProfile!);

        _blockVmUpdates = false;
    }

    public override void BindView()
    {
        base.BindView();
        if (ActiveProfileParametersVm is not null)
        {
            ActiveProfileParametersVm.BindView();
            ActiveProfileParametersVm.ProfileParametersChanged += OnProfileParametersChanged;
        }
    }

    /// <summary>
    /// Detaches in the reverse order of BindView: the event first, then the child view, then the
    /// base.
    /// </summary>
    public override void UnbindView()
    {
        if (ActiveProfileParametersVm is not null)
        {
            ActiveProfileParametersVm.ProfileParametersChanged -= OnProfileParametersChanged;
            ActiveProfileParametersVm.UnbindView();
        }
        base.UnbindView();
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        // The parameters VM is activated only after UpdateAllVms, so it is the one created for the
        // loaded profile.
        UpdateAllVms();
        if (ActiveProfileParametersVm is not null)
        {
            await ActiveProfileParametersVm.OnActivatedAsync();
        }
    }

    public override async Task OnDeactivatedAsync()
    {
        if (ActiveProfileParametersVm is not null)
        {
            await ActiveProfileParametersVm.OnDeactivatedAsync();
        }
        await base.OnDeactivatedAsync();
    }

    [RelayCommand]
    private void OkaySelected()
    {
        // Edits were already written into StockMaterial while the dialog was open, so Result only
        // tells the caller which button closed it. Cancel does not roll anything back.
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
    /// Re-encodes from ActiveProfile rather than from the event argument, and does nothing while
    /// loading or when no entity is bound.
    /// </summary>
    private void OnProfileParametersChanged(object? sender, IProfile e)
    {
        if (StockMaterial is null || _blockVmUpdates)
        {
            return;
        }

        StockMaterial.EncodedProfile = ActiveProfile?.GetEncodedProfile() ?? string.Empty;
        UpdateDescription();
    }

    private IProfile? GetProfileForCode(string? code)
    {
        if (string.IsNullOrEmpty(code))
        {
            return null;
        }

        return _profileFactory.Create(code);
    }

    private void OnNominalSizeChanged(string? obj)
    {
        if (_blockVmUpdates)
        {
            return;
        }
        if (StockMaterial is not null)
        {
            StockMaterial.Description = obj ?? string.Empty;
        }

        UpdateDescription();
    }

    private void UpdateDescription()
    {
        if (StockMaterial is not null)
        {
            var profileDescription = ActiveProfile?.GetOutsideDimensionDescription() ?? string.Empty;
            // Only the profile's outside-dimension text goes into DimensionDescription; the full
            // description shown is then read back from the entity.
            StockMaterial.DimensionDescription = $"{profileDescription}";
        }

        FullDescriptionVm.Value = StockMaterial?.FullDescription ?? string.Empty;
    }

    partial void OnActiveProfileChanged(IProfile? value)
    {
        if (value is null)
        {
            ActiveProfileParametersVm = null;
            return;
        }

        // A profile without units takes the selected units, or "IN" if none are selected.
        // Otherwise the units dropdown follows the profile, which also runs
        // OnSelectedUnitsChanged.
        if (value.ProfileLengthUnitAbbreviation == string.Empty)
        {
            value.ProfileLengthUnitAbbreviation = SelectedUnits ?? "IN";
        }
        else
        {
            SelectedUnits = value.ProfileLengthUnitAbbreviation;
        }
        ActiveProfileParametersVm = _profileParametersVmFactory.CreateVm(value);
    }

    partial void OnActiveProfileParametersVmChanged(ProfileParametersVm? oldValue,
        ProfileParametersVm? newValue)
    {
        // Swaps are wired here only while the dialog is active; otherwise BindView and
        // OnActivatedAsync attach the current VM later. The old VM is detached first, so only one
        // VM raises events into this dialog.
        if (IsActive)
        {
            if (oldValue is not null)
            {
                oldValue.ProfileParametersChanged -= OnProfileParametersChanged;
                oldValue.UnbindView();
                oldValue.OnDeactivatedAsync();
            }

            if (newValue is not null)
            {
                newValue.BindView();
                newValue.ProfileParametersChanged += OnProfileParametersChanged;
                newValue.OnActivatedAsync();
            }
        }
    }

    partial void OnSelectedShapeChanged(string? value)
    {
        if (_blockVmUpdates)
        {
            return;
        }

        // For example, choosing "Round" fetches that name's code from the map, and the factory
        // creates a fresh profile, replacing any edited parameters.
        ActiveProfile = string.IsNullOrEmpty(value)
            ? null
            : GetProfileForCode(ProfileCodeDefaults.ProfileNameToCodeMap[value]);
        UpdateDescription();
    }

    partial void OnSelectedUnitsChanged(string? value)
    {
        if (value is null || ActiveProfile is null || _blockVmUpdates)
        {
            return;
        }

        // The new units are written into the profile, and the entity's encoded profile is
        // regenerated from it.
        ActiveProfile.ProfileLengthUnitAbbreviation = value;

        if (StockMaterial is not null)
        {
            StockMaterial.EncodedProfile = ActiveProfile.GetEncodedProfile();
        }
    }
}
