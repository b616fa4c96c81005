/*
 * Lets the user pick a tube profile's shape and length units, and edit its parameters through a
 * child view model chosen by the profile's runtime type. Setting ActiveProfile, whether directly,
 * from an encoded string or by picking a shape, updates the shape, units and image key and
 * replaces the child view model. During that update a flag makes the shape and units handlers
 * return early, so they do not create a new profile. The child's binding, activation and change
 * events are forwarded, and when the child is replaced it is rewired only while this view model is
 * active. The factory at the end resolves the child from the service provider by profile type.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Solsarel.Core;
using Solsarel.Core.DependencyInjection;
using Solsarel.Domain.MaterialProfiles;

namespace Solsarel.M50.Desktop.ViewModels;

public partial class ProfileEditVm : ViewModelBase
{
    /// <summary>
    /// The leading empty entry stands for no selection in the combo box.
    /// </summary>
    public string[] AvailableUnits { get; } = [string.Empty, "IN", "MM"];

    /// <summary>
    /// Selecting the empty shape clears the active profile, and every other name is looked up in
    /// ProfileCodeDefaults.ProfileNameToCodeMap to get a profile code.
    /// </summary>
    public string[] AvailableShapes { get; } =
        [string.Empty, "Round", "Square", "Rectangular"];

    [ObservableProperty]
    private IProfile _activeProfile;
    
    [ObservableProperty]
    private ProfileParametersVm _activeProfileParametersVm;

    [ObservableProperty]
    private string _selectedShape;

    [ObservableProperty]
    private string _selectedUnits;

    /// <summary>
    /// Set from the profile type code, and empty when there is no profile or the type code is not
    /// one of those handled.
    /// </summary>
    [ObservableProperty]
    private string _profileImageKey = String.Empty;

    [ObservableProperty]
    private IProfile _profile;

    /// <summary>
    /// Copied onto each child view model when it is created; a later change here is not pushed to
    /// an existing child, unlike PreferHorizontalLayout.
    /// </summary>
    [ObservableProperty]
    private bool _showIdParameters = true;

    [ObservableProperty]
    private bool _preferHorizontalLayout;

    /// <summary>
    /// True while OnActiveProfileChanged writes SelectedShape and SelectedUnits, so their change
    /// handlers return early instead of creating a new profile or changing the one being shown.
    /// </summary>
    private bool _blockVmUpdates = false;
    private readonly IProfileParametersVmFactory _profileParametersVmFactory;
    private readonly IProfileFactory _profileFactory;

    public ProfileEditVm(IProfileFactory profileFactory, IProfileParametersVmFactory profileParametersVmFactory)
    {
        _profileFactory = profileFactory;
        _profileParametersVmFactory = profileParametersVmFactory;
    }

    public override void BindView()
    {
        base.BindView();

        // Binding subscribes to the child's change event, and UnbindView removes that subscription
        // before it unbinds the child.
        if (ActiveProfileParametersVm != null)
        {
            ActiveProfileParametersVm.BindView();
            ActiveProfileParametersVm.ProfileParametersChanged += OnProfileParametersChanged;
        }
    }

    public override void UnbindView()
    {
        if (ActiveProfileParametersVm != null)
        {
            ActiveProfileParametersVm.ProfileParametersChanged -= OnProfileParametersChanged;
            ActiveProfileParametersVm.UnbindView();
        }
        base.UnbindView();
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        if (ActiveProfileParametersVm != null)
        {
            await ActiveProfileParametersVm.OnActivatedAsync();
        }
    }

    public override async Task OnDeactivatedAsync()
    {
        if (ActiveProfileParametersVm != null)
        {
            await ActiveProfileParametersVm.OnDeactivatedAsync();
        }
        await base.OnDeactivatedAsync();
    }
    #region Event Handlers
    /// <summary>
    /// Re-raises the child's event with this view model as the sender, so listeners only need to
    /// subscribe here.
    /// </summary>
    private void OnProfileParametersChanged(object sender, IProfile e)
    {
        ProfileParametersChanged?.Invoke(this, e);
    }
    #endregion
    #region Public Interface
    #region Events
    public event EventHandler<IProfile> ProfileParametersChanged;
    public event EventHandler<string> UnitsChanged;
    #endregion
    #region Methods
    private IProfile GetProfileForCode(string code)
    {
        // When switching combo boxes, we might have a situation of an empty selection
        if (string.IsNullOrEmpty(code))
        {
            return null;
        }
        return _profileFactory.Create(code);
    }

    public string GetOutsideDimensionDescription()
    {
        return ActiveProfile?.GetOutsideDimensionDescription() ?? string.Empty;
    }

    public string GetFullDimensionDescription()
    {
        return ActiveProfile?.GetFullDimensionDescription() ?? string.Empty;
    }

    public string GetEncodedProfile()
    {
        return ActiveProfile?.GetEncodedProfile() ?? string.Empty;
    }

    /// <summary>
    /// Example: with no profile and units "MM" the filter is "%MM%"; otherwise the child builds the
    /// filter, and the result is null when there is no child.
    /// </summary>
    public string GetProfileFilter()
    {
        // EDGE - in the absence of diameter or width info, we need to just use the units.
        if (ActiveProfile == null && SelectedUnits != null)
        {
            return $"%{SelectedUnits}%";
        }
        return ActiveProfileParametersVm?.GetProfileFilter();
    }

    /// <summary>
    /// Null or empty input clears the profile; otherwise the factory decodes the string, and the
    /// assignment runs OnActiveProfileChanged, which rebuilds the editor.
    /// </summary>
    public void SetProfileFromEncodedString(string encoded)
    {
        ActiveProfile = string.IsNullOrEmpty(encoded)
            ? null
            : _profileFactory.Create(encoded);
    }
    #endregion
    #endregion
    #region Event methods
    partial void OnActiveProfileChanged(IProfile value)
    {
        // Set before any of the property writes below, because changes to SelectedShape and
        // SelectedUnits would otherwise call back into ActiveProfile.
        _blockVmUpdates = true;
        // If this is being unset, then better leave it like that
        if (value == null)
        {
            ActiveProfileParametersVm = null;
            ProfileImageKey = string.Empty;
            SelectedShape = string.Empty;
            _blockVmUpdates = false;
            return;
        }

        // A blank unit is filled from the current selection, defaulting to IN, without touching
        // SelectedUnits; a unit that is already set is pushed into the combo box instead.
        if (value.ProfileLengthUnitAbbreviation == string.Empty)
        {
            // EDGE - old records might not have the unit set, so we add a default.
            value.ProfileLengthUnitAbbreviation = SelectedUnits ?? "IN";
        }
        else
        {
            SelectedUnits = value.ProfileLengthUnitAbbreviation;
        }

        // Example: code "S" picks the Square name and reuses the rectangular image. Any code not
        // listed leaves the shape and image empty but still gets a child view model below.
        switch (value.ProfileTypeCode)
        {
            case "R":
                ProfileImageKey = "round_tube_profile";
                SelectedShape = "Round";
                break;
            case "M":
                ProfileImageKey = "rectangular_tube_profile";
                SelectedShape = "Rectangular";
                break;
            case "S":
                ProfileImageKey = "rectangular_tube_profile";
                SelectedShape = "Square";
                break;
            default:
                SelectedShape = string.Empty;
                ProfileImageKey = string.Empty;
                break;
        }

        // Assigning here triggers OnActiveProfileParametersVmChanged, which rewires events and
        // raises ProfileParametersChanged with the new profile.
        ActiveProfileParametersVm = _profileParametersVmFactory.CreateVm(value);
        ActiveProfileParametersVm.ShowIdParameters = ShowIdParameters;
        ActiveProfileParametersVm.PreferHorizontal = PreferHorizontalLayout;

        _blockVmUpdates = false;
    }

    partial void OnActiveProfileParametersVmChanged(ProfileParametersVm oldValue, ProfileParametersVm newValue)
    {
        // Only an active view model passes the lifecycle on here; otherwise BindView and
        // OnActivatedAsync handle the child later. The child's deactivation and activation tasks
        // are started and not awaited.
        if (IsActive)
        {
            if (oldValue != null)
            {
                oldValue.ProfileParametersChanged -= OnProfileParametersChanged;
                oldValue.UnbindView();
                oldValue.OnDeactivatedAsync();
            }
            if (newValue != null)
            {
                newValue.BindView();
                newValue.ProfileParametersChanged += OnProfileParametersChanged;
                newValue.OnActivatedAsync();
            }
        }
        
        // Raised whether or not this view model is active, and with null when the child is
        // cleared.
        ProfileParametersChanged?.Invoke(this, newValue?.Profile);
    }

    partial void OnSelectedShapeChanged(string value)
    {
        if (_blockVmUpdates)
        {
            return;
        }

        // A shape name is mapped to its code, and a new profile is created from that code,
        // replacing the current profile and its child view model.
        ActiveProfile = string.IsNullOrEmpty(value)
            ? null
            : GetProfileForCode(ProfileCodeDefaults.ProfileNameToCodeMap[value]);
    }

    partial void OnSelectedUnitsChanged(string value)
    {
        if (_blockVmUpdates)
        {
            return;
        }
        // Writes the unit straight onto the current profile, with null becoming IN, and notifies
        // listeners; the child view model is not rebuilt.
        if (ActiveProfile != null)
        {
            ActiveProfile.ProfileLengthUnitAbbreviation = value ?? "IN";
        }
        UnitsChanged?.Invoke(this, value);
    }

    /// <summary>
    /// Pushed to the current child at once; a new child gets this value in OnActiveProfileChanged.
    /// </summary>
    partial void OnPreferHorizontalLayoutChanged(bool value)
    {
        if (ActiveProfileParametersVm != null)
        {
            ActiveProfileParametersVm.PreferHorizontal = value;
        }
    }
    #endregion
}

public abstract partial class ProfileParametersVm : ViewModelBase
{
    public event EventHandler<IProfile> ProfileParametersChanged;

    [ObservableProperty]
    private IProfile _profile;

    [ObservableProperty]
    private bool _showIdParameters = true;

    [ObservableProperty]
    private bool _preferHorizontal = false;

    /// <summary>
    /// Each subclass supplies the filter and reacts to profile and layout changes through the two
    /// hooks below, which the generated change handlers call.
    /// </summary>
    public abstract string GetProfileFilter();

    protected abstract void OnBaseProfileChanged(IProfile value);
    protected abstract void OnBasePreferHorizontalChanged(bool value);
    /// <summary>
    /// Subclasses call this after an edit so that ProfileEditVm can forward the current profile.
    /// </summary>
    protected void OnProfileParametersChanged()
        => ProfileParametersChanged?.Invoke(this, Profile);

    partial void OnProfileChanged(IProfile value) => OnBaseProfileChanged(value);

    partial void OnPreferHorizontalChanged(bool value) => OnBasePreferHorizontalChanged(value);
}

public interface IProfileParametersVmFactory
{
    public ProfileParametersVm CreateVm(IProfile profile);
}
public class ProfileParametersVmFactory : DiTypeArgumentFactory<ProfileParametersVm>, IProfileParametersVmFactory
{
    public ProfileParametersVmFactory(IServiceProvider serviceProvider) : base(serviceProvider)
    {
    }

    /// <summary>
    /// Resolves the view model registered for the profile's concrete runtime type, then assigns the
    /// profile, which runs the subclass hook OnBaseProfileChanged; a null profile throws at
    /// GetType.
    /// </summary>
    public ProfileParametersVm CreateVm(IProfile profile)
    {
        var vm = base.Create(profile.GetType());
        vm.Profile = profile;
        return vm;
    }
}
