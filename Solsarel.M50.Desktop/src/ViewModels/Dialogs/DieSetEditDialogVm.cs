/*
 * Edits a DieSet and its DieSetPressureScrewPosition in place through seven text entries and an
 * embedded profile editor. On activation UpdateAllVms copies both objects into the entries under
 * _blockVmUpdates; the profile editor is then activated and loaded from the die set's encoded
 * profile. After that, each entry's ChangedCallback writes its parsed value straight back to the
 * object. Any profile or unit change re-encodes the profile and rebuilds the description. Edits
 * land on the passed objects as they are made, and Cancel sets Result without restoring earlier
 * values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Core.Parsing;
using Solsarel.Domain.Bender;
using Solsarel.Domain.MaterialProfiles;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.M50.Desktop.Bender;
using System.Threading.Tasks;
using VirtualKeyboard = Solsarel.Gui.Avalonia.VirtualKeyboard;

namespace Solsarel.M50.Desktop.ViewModels.Dialogs;

/// <summary>
/// Edits a die set and its pressure screw position in place. Modelled on
/// MaterialProfileEditDialogVm: the caller sets DieSet, DieSetPressureScrewPosition and IsFavorite,
/// shows the dialog and reads them back when Result is Okay.
/// </summary>
public partial class DieSetEditDialogVm : DialogViewModelBase
{
    private readonly IStringValueParser _stringValueParser;
    private readonly IStringFormatter _stringFormatter;

    /// <summary>
    /// Set while UpdateAllVms fills the fields, so the change handlers do not write the values
    /// back.
    /// </summary>
    private bool _blockVmUpdates;

    public MessageBoxDialogResult Result { get; private set; }
    public DieSet? DieSet { get; set; }
    public DieSetPressureScrewPosition? DieSetPressureScrewPosition { get; set; }
    public ProfileEditVm ProfileEditVm { get; set; }

    public TitledTextBoxEntryVm FullDescriptionVm { get; }
    public TitledTextBoxEntryVm PartNumberVm { get; }
    public TitledTextBoxEntryVm NominalSizeVm { get; }
    public TitledTextBoxEntryVm ClrVm { get; }
    public TitledTextBoxEntryVm AngleVm { get; }
    public TitledTextBoxEntryVm ScrewPositionVm { get; }
    public TitledTextBoxEntryVm ScrewNutPositionVm { get; }

    [ObservableProperty] private bool _isFavorite;

    public DieSetEditDialogVm(IStringValueParser stringValueParser, IStringFormatter stringFormatter,
        IFactory<ProfileEditVm> profileEditVmFactory)
    {
        _stringValueParser = stringValueParser;
        _stringFormatter = stringFormatter;

        // The Description entry is read-only and is written only by UpdateAllVms and
        // UpdateDescription, from the die set's FullDescription.
        FullDescriptionVm = Entry("Description", VirtualKeyboard.VirtualKeyboardType.AlphaNumeric, null);
        FullDescriptionVm.IsReadOnly = true;
        PartNumberVm = Entry("Part Number", VirtualKeyboard.VirtualKeyboardType.AlphaNumeric, OnPartNumberChanged);
        NominalSizeVm = Entry("Nominal Size", VirtualKeyboard.VirtualKeyboardType.AlphaNumeric, OnNominalSizeChanged);
        // The CLR, angle and screw entries take a number only when the string value parser accepts
        // the text. An unparsable entry leaves the last stored value in place.
        ClrVm = Entry("CLR", VirtualKeyboard.VirtualKeyboardType.Alphanumeric, OnClrChanged);
        AngleVm = Entry("Angle", VirtualKeyboard.VirtualKeyboardType.Alphanumeric, OnAngleChanged);
        ScrewPositionVm = Entry("Pressure Screw", VirtualKeyboard.VirtualKeyboardType.Alphanumeric, OnScrewChanged);
        // The nut is read back with int.TryParse under the current culture, not with the string
        // value parser used by the other numeric entries.
        ScrewNutPositionVm = Entry("Pressure Screw Nut", VirtualKeyboard.VirtualKeyboardType.Alphanumeric, OnNutChanged);

        ProfileEditVm = profileEditVmFactory.Create();
    }

    /// <summary>
    /// Builds one entry. A null callback, as for Description, leaves that entry with no write-back.
    /// </summary>
    private static TitledTextBoxEntryVm Entry(string title, VirtualKeyboard.VirtualKeyboardType keyboardType,
        System.Action<string?>? changed) => new()
    {
        Title = title,
        VirtualKeyboardTag = new() { KeyboardType = keyboardType },
        CenterContent = false,
        ChangedCallback = changed
    };

    private void UpdateAllVms()
    {
        // The flag makes every change handler return at once, so the formatted text is not parsed
        // back into the objects. When DieSet or the screw position is null, its entries are
        // emptied.
        _blockVmUpdates = true;
        PartNumberVm.Value = DieSet?.PartNumber ?? string.Empty;
        NominalSizeVm.Value = DieSet?.Description ?? string.Empty;
        ClrVm.Value = DieSet is null ? string.Empty : _stringFormatter.FormatLength(DieSet.CenterlineRadius);
        AngleVm.Value = DieSet is null ? string.Empty : _stringFormatter.FormatAngle(DieSet.Angle);
        FullDescriptionVm.Value = DieSet?.FullDescription ?? string.Empty;
        ScrewPositionVm.Value = DieSetPressureScrewPosition is null ? string.Empty : _stringFormatter.FormatLength(DieSetPressureScrewPosition.Screw);
        // The nut is shown as a plain integer, the form OnNutChanged reads back.
        ScrewNutPositionVm.Value = DieSetPressureScrewPosition?.Nut.ToString() ?? string.Empty;
        _blockVmUpdates = false;
    }

    public override void BindView()
    {
        base.BindView();
        ProfileEditVm.BindView();
        // Subscribed after the editor is bound and removed before it is unbound, so profile
        // changes are heard only while the view is bound.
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
        UpdateAllVms();
        await ProfileEditVm.OnActivatedAsync();
        // Runs after UpdateAllVms has cleared the flag, so any profile event raised while loading
        // reaches OnProfileChanged. With no DieSet, null is passed on.
        ProfileEditVm.SetProfileFromEncodedString(DieSet?.EncodedProfile!);
    }

    public override async Task OnDeactivatedAsync()
    {
        await ProfileEditVm.OnDeactivatedAsync();
        await base.OnDeactivatedAsync();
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

    private void OnPartNumberChanged(string? value)
    {
        // Each handler checks both its target object and the flag; when the object is null, the
        // typed text stays only in the entry.
        if (DieSet is null || _blockVmUpdates) return;
        DieSet.PartNumber = value ?? string.Empty;
    }

    private void OnNominalSizeChanged(string? value)
    {
        if (DieSet is null || _blockVmUpdates) return;
        DieSet.Description = value ?? string.Empty;
        // A nominal size change also rebuilds the dimension description and refreshes the
        // read-only Description entry.
        UpdateDescription();
    }

    private void OnClrChanged(string? value)
    {
        if (DieSet is null || _blockVmUpdates) return;
        if (_stringValueParser.TryParseDouble(value, out var clr))
            DieSet.CenterlineRadius = clr;
    }

    private void OnAngleChanged(string? value)
    {
        if (DieSet is null || _blockVmUpdates) return;
        // An angle that fails to parse is ignored; for example, the text "abc" leaves DieSet.Angle
        // unchanged.
        if (_stringValueParser.TryParseDouble(value, out var angle))
            DieSet.Angle = angle;
    }

    private void OnScrewChanged(string? value)
    {
        // Screw and nut depend only on DieSetPressureScrewPosition, so they are written even when
        // DieSet is null.
        if (DieSetPressureScrewPosition is null || _blockVmUpdates) return;
        if (_stringValueParser.TryParseDouble(value, out var screw))
            DieSetPressureScrewPosition.Screw = screw;
    }

    private void OnNutChanged(string? value)
    {
        if (DieSetPressureScrewPosition is null || _blockVmUpdates) return;
        // The text "3" sets Nut to 3, while "3.5" fails int.TryParse and leaves Nut unchanged.
        if (int.TryParse(value, out var nut))
            DieSetPressureScrewPosition.Nut = nut;
    }

    /// <summary>
    /// Both editor events go to one handler and their arguments are unused, because the whole
    /// profile is read back from the editor.
    /// </summary>
    private void OnUnitsChanged(object? sender, string e) => OnProfileChanged();

    private void OnProfileParametersChanged(object? sender, IProfile e) => OnProfileChanged();

    /// <summary>
    /// Re-encodes the whole profile from the editor, takes its length unit, and rebuilds the
    /// description.
    /// </summary>
    private void OnProfileChanged()
    {
        if (DieSet is null || _blockVmUpdates) return;
        DieSet.EncodedProfile = ProfileEditVm.GetEncodedProfile();
        // The unit is copied only when the active profile gives a non-empty abbreviation;
        // otherwise the die set keeps its previous unit.
        if (!string.IsNullOrEmpty(ProfileEditVm.ActiveProfile?.ProfileLengthUnitAbbreviation))
            DieSet.LengthUnitAbbreviation = ProfileEditVm.ActiveProfile.ProfileLengthUnitAbbreviation;
        UpdateDescription();
    }

    private void UpdateDescription()
    {
        if (DieSet is null) return;
        // A null dimension description becomes an empty string. FullDescription is read from the
        // die set after that assignment, so the entry shows what the die set reports after the
        // change.
        DieSet.DimensionDescription = ProfileEditVm.GetFullDimensionDescription() ?? string.Empty;
        FullDescriptionVm.Value = DieSet.FullDescription;
    }
}
