/*
 * Edits a single tube bend, forwarding user changes to the controller and showing the controller's
 * state back in the form. Each editable TitledTextBoxEntryVm has a change callback that parses its
 * text and fires the matching TubeController command for the current bend number. Controller state
 * comes back through StateChanged, is marshalled onto the UI thread, and is written into every
 * field by UpdateVms. While UpdateVms writes, the shared _blockVmEdits flag stops those writes
 * from being sent back as commands. Die set selection reopens a dialog until a set passes, or is
 * accepted despite, the material compatibility check.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Core.Parsing;
using Solsarel.Domain.Bender;
using Solsarel.Domain.MaterialProfiles;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.Gui.Avalonia.VirtualKeyboard;
using Solsarel.M50.Desktop.Drivers;
using Solsarel.M50.Desktop.ViewModels.Bender;
using Solsarel.M50.Desktop.ViewModels.Dialogs;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace Solsarel.M50.Desktop.Tech;

public partial class TubeBendVm : ViewModelBase
{
    private readonly TubeController _tubeController;
    private readonly IDialogService _dialogService;
    private readonly IFactory<DieSetSelectionDialogVm> _dieSetSelectionDialogVmFactory;
    private readonly IStringValueParser _stringValueParser;
    private readonly IStringFormatter _stringFormatter;
    private readonly IProfileFactory _profileFactory;

    /// <summary>
    /// Set to true only during the synchronous field writes in UpdateVms. Every change handler and
    /// both override partial methods return early while it is set, so refreshing the form never
    /// issues controller commands.
    /// </summary>
    private bool _blockVmEdits;
    /// <summary>
    /// Shows 0 when the controller state has no bend.
    /// </summary>
    [ObservableProperty] private int _bendNumber;

    /// <summary>
    /// The generated setter runs OnOverrideSpringBackAngleChanged, which toggles whether the
    /// springback field can be edited.
    /// </summary>
    [ObservableProperty]
    private bool _overrideSpringBackAngle;
    [ObservableProperty]
    private bool _overrideLoadAngle;
    
    /// <summary>
    /// The summary factory is used once here and not kept. The dialog factory is stored because
    /// SelectDieSet builds a new dialog on every pass.
    /// </summary>
    public TubeBendVm(TubeController tubeController, IDialogService dialogService, IProfileFactory profileFactory, IStringValueParser stringValueParser, IStringFormatter stringFormatter, IFactory<DieSetSelectionDialogVm> dieSetSelectionDialogVmFactory, IFactory<DieSetSelectionSummaryVm> dieSetSelectionSummaryVmFactory)
    {
        _tubeController = tubeController;
        _dialogService = dialogService;
        _profileFactory = profileFactory;
        _stringValueParser = stringValueParser;
        _stringFormatter = stringFormatter;
        _dieSetSelectionDialogVmFactory = dieSetSelectionDialogVmFactory;
        DieSetSelectionSummaryVm = dieSetSelectionSummaryVmFactory.Create();
        LengthVm = new TitledTextBoxEntryVm
        {
            Title = "Length",
            VirtualKeyboardTag = new VirtualKeyboardTag
            {
                KeyboardType = VirtualKeyboardType.DecimalMetric,
            },
            CenterContent = true,
            IsReadOnly = false,
            ChangedCallback = OnLengthChanged,
        };
        // This is the only field with a ValidateCallback, so only bend angle entries are
        // range-checked on the virtual keyboard.
        BendAngleDegreesVm = new TitledTextBoxEntryVm
        {
            Title = "Bend Angle",
            VirtualKeyboardTag = new VirtualKeyboardTag
            {
                KeyboardType = VirtualKeyboardType.DecimalMetric,
                ValidateCallback = ValidateBendAngle,
            },
            CenterContent = true,
            IsReadOnly = false,
            ChangedCallback = OnBendAngleVmChanged,
        };
        
        IndexerPositionVm = new TitledTextBoxEntryVm
        {
            Title = "Index Position",
            VirtualKeyboardTag = new VirtualKeyboardTag
            {
                KeyboardType = VirtualKeyboardType.DecimalMetric,
            },
            CenterContent = true,
            IsReadOnly = false,
            ChangedCallback = OnIndexerPositionVmChanged,
        };
        IndexerAngleDegreesVm = new TitledTextBoxEntryVm
        {
            Title = "Index Angle",
            VirtualKeyboardTag = new VirtualKeyboardTag
            {
                KeyboardType = VirtualKeyboardType.DecimalMetric,
            },
            CenterContent = true,
            IsReadOnly = false,
            ChangedCallback = OnIndexerAngleDegreesVmChanged,
        };

        NoteVm = new TitledTextBoxEntryVm
        {
            Title = "Note",
            VirtualKeyboardTag = new VirtualKeyboardTag
            {
                KeyboardType = VirtualKeyboardType.Alphanumeric,
            },
            CenterContent = false,
            IsReadOnly = false,
            ChangedCallback = OnNoteVmChanged,
        };
        // Has no ChangedCallback and stays read-only. Only UpdateVms writes it, from
        // state.TargetAngle.
        CalculatedTotalAngleDegreesVm = new TitledTextBoxEntryVm
        {
            Title = "Target Angle",
            VirtualKeyboardTag = new VirtualKeyboardTag
            {
                KeyboardType = VirtualKeyboardType.DecimalMetric,
            },
            CenterContent = true,
            IsReadOnly = true,
        };
        // Starts read-only. Its IsReadOnly follows OverrideSpringBackAngle, and its callback
        // forwards values only while that override is on.
        SpringBackAngleDegreesVm = new TitledTextBoxEntryVm
        {
            Title = "Springback",
            VirtualKeyboardTag = new VirtualKeyboardTag
            {
                KeyboardType = VirtualKeyboardType.DecimalMetric,
            },
            CenterContent = true,
            IsReadOnly = true,
            ChangedCallback = OnSpringBackAngleDegreesVmChanged,
        };

        LoadAngleDegreesVm = new TitledTextBoxEntryVm
        {
            Title = "Load Angle",
            VirtualKeyboardTag = new VirtualKeyboardTag
            {
                KeyboardType = VirtualKeyboardType.DecimalMetric,
            },
            CenterContent = true,
            IsReadOnly = true,
            ChangedCallback = OnLoadAngleDegreesVmChanged,
        };

        // Display only. The text comes from M50Helpers, which combines the pressure screw position
        // with the nut position.
        PressureScrewPositionVm = new TitledTextBoxEntryVm
        {
            Title = "Pressure Screw",
            VirtualKeyboardTag = new VirtualKeyboardTag
            {
                KeyboardType = VirtualKeyboardType.Alphanumeric,
            },
            CenterContent = true,
            IsReadOnly = true,
        };
    }

    public DieSetSelectionSummaryVm DieSetSelectionSummaryVm { get; init; }
    
    public TitledTextBoxEntryVm BendAngleDegreesVm { get; }

    public TitledTextBoxEntryVm LengthVm { get; }
    
    public TitledTextBoxEntryVm IndexerPositionVm { get; }
    public TitledTextBoxEntryVm IndexerAngleDegreesVm { get; }

    public TitledTextBoxEntryVm CalculatedTotalAngleDegreesVm { get; }
    public TitledTextBoxEntryVm SpringBackAngleDegreesVm { get; }
    public TitledTextBoxEntryVm LoadAngleDegreesVm { get; }
    public TitledTextBoxEntryVm PressureScrewPositionVm { get; }
    public TitledTextBoxEntryVm NoteVm { get; }

    /// <summary>
    /// The handler is attached after base binding and detached before base unbinding, so the two
    /// methods mirror each other.
    /// </summary>
    public override void BindView()
    {
        base.BindView();
        _tubeController.StateChanged += TubeControllerOnStateChanged;
    }

    public override void UnbindView()
    {
        _tubeController.StateChanged -= TubeControllerOnStateChanged;
        base.UnbindView();
    }
    
    /// <summary>
    /// Enables control first, then refreshes from ActiveState, so the fields show the current state
    /// without waiting for a StateChanged event.
    /// </summary>
    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        await _tubeController.EnableControl(true);
        await UpdateVms(_tubeController.ActiveState);
    }
    
    public override async Task OnDeactivatedAsync()
    {
        await _tubeController.EnableControl(false);
        await base.OnDeactivatedAsync();
    }

    /// <summary>
    /// Wrapped as a relay command so the event handler can run it through the generated
    /// UpdateVmsHelperCommand.
    /// </summary>
    [RelayCommand]
    private async Task UpdateVmsHelper(TubeControllerState state)
    {
        await UpdateVms(state);
    }
    
    /// <summary>
    /// StateChanged may arrive off the UI thread, so the update is posted to the dispatcher in that
    /// case and run directly otherwise. Neither path awaits the returned task.
    /// </summary>
    private void TubeControllerOnStateChanged(object? sender, TubeControllerState e)
    {
        // update the gui from the server thread
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.InvokeAsync(() => UpdateVmsHelperCommand.ExecuteAsync(e));
            return;
        }
        UpdateVmsHelperCommand.ExecuteAsync(e);
    }

    /// <summary>
    /// Each pass builds a fresh dialog filtered by the active profile's encoded profile, which is
    /// null when there is no profile. Cancel leaves the die set unchanged. If Item1 is true, the
    /// set is accepted. If Item1 is false but Item2 is true, it is accepted with a warning icon. If
    /// both are false, the dialog opens again.
    /// </summary>
    [RelayCommand]
    private async Task SelectDieSet()
    {
        DieSet? selectedDieSet = null;
        var showWarningIcon = false;
        while (true)
        {
            var dieSetSelectDialogVm = _dieSetSelectionDialogVmFactory.Create();
            dieSetSelectDialogVm.Title = "Select Die Set";
            dieSetSelectDialogVm.DieSetSelectionFilterVm.ApplyFilterFromEncodedProfile(_tubeController.ActiveState.Profile?.EncodedProfile);
            await _dialogService.ShowDialogAsync(dieSetSelectDialogVm);
            if (dieSetSelectDialogVm.Result == MessageBoxDialogResult.Cancel)
                return;

            var dieSet = dieSetSelectDialogVm.Selected;
            var activeProfile = _tubeController.ActiveState.Profile;
            var compatible = await DieSetHelpers.DieSetAndMaterialAreCompatible(_dialogService, _profileFactory, dieSet, activeProfile, true);
            if (compatible.Item1)
            {
                selectedDieSet = dieSet;
                break;
            }

            if (!compatible.Item2)
                continue;
            
            selectedDieSet = dieSet;
            showWarningIcon = true;
            break;
        }

        // The icon is set before the controller call. UpdateVms recomputes it when the resulting
        // state change arrives.
        DieSetSelectionSummaryVm.ShowWarningIcon = showWarningIcon;
        await _tubeController.SetActiveBendDieSet(selectedDieSet);
    }
    
    /// <summary>
    /// A null Bend shows lengths and angles as 0 and a null note. Springback, load and target
    /// angles come from the state itself, not from the bend.
    /// </summary>
    private async Task UpdateVms(TubeControllerState state)
    {
        _blockVmEdits = true;
        BendNumber = state.Bend?.BendNumber ?? 0;
        DieSetSelectionSummaryVm.DieSet = state.BendDieSet;
        PressureScrewPositionVm.Value = M50Helpers.GetPressureScrewString(state.PressureScrewPosition, state.PressureScrewNutPosition);
        LengthVm.Value = _stringFormatter.FormatLength(state.Bend?.Length ?? 0);
        BendAngleDegreesVm.Value = _stringFormatter.FormatAngle(state.Bend?.BendAngleDegrees ?? 0);
        IndexerAngleDegreesVm.Value = _stringFormatter.FormatAngle(state.Bend?.IndexerAngleDegrees ?? 0);
        IndexerPositionVm.Value = _stringFormatter.FormatLength(state.Bend?.IndexerPosition ?? 0);
        SpringBackAngleDegreesVm.Value = _stringFormatter.FormatAngle(state.SpringAngle);
        // Setting this runs OnOverrideSpringBackAngleChanged, which updates the field's read-only
        // flag. Because _blockVmEdits is still true, it sends no null override back.
        OverrideSpringBackAngle = state.OverrideSpringAngle;
        LoadAngleDegreesVm.Value = _stringFormatter.FormatAngle(state.LoadAngle);
        OverrideLoadAngle = state.OverrideLoadAngle;
        CalculatedTotalAngleDegreesVm.Value = _stringFormatter.FormatAngle(state.TargetAngle);
        NoteVm.Value = state.Bend?.Note;
        // The flag is cleared before the await, so it never stays set while the compatibility
        // check runs. The check reads the controller's ActiveState rather than the state argument,
        // with false as its last argument.
        _blockVmEdits = false;
        var compatible = await DieSetHelpers.DieSetAndMaterialAreCompatible(_dialogService, _profileFactory, _tubeController.ActiveState.BendDieSet, _tubeController.ActiveState.Profile, false);
        DieSetSelectionSummaryVm.ShowWarningIcon = !compatible.Item1;
    }

    /// <summary>
    /// Every change handler follows the same pattern: skip while blocked, silently ignore
    /// unparsable text, address the current bend or bend 0 if there is none, and discard the
    /// command's task.
    /// </summary>
    private void OnIndexerPositionVmChanged(string obj)
    {
        if (_blockVmEdits)
            return;

        if (!_stringValueParser.TryParseDouble(obj, out var val))
            return;
        var args = new TubeControllerBendCommandArgs<double>
        {
            BendNumber = _tubeController.ActiveState.Bend?.BendNumber ?? 0,
            Argument = val,
        };
        _ = _tubeController.SetBendIndexPositionCommand.ExecuteAsync(args);
    }
    
    /// <summary>
    /// The length is sent as parsed, with no rounding.
    /// </summary>
    private void OnLengthChanged(string obj)
    {
        if (_blockVmEdits)
            return;

        if (!_stringValueParser.TryParseDouble(obj, out var val))
            return;
        var args = new TubeControllerBendCommandArgs<double>
        {
            BendNumber = _tubeController.ActiveState.Bend?.BendNumber ?? 0,
            Argument = val,
        };
        _ = _tubeController.SetBendLengthCommand.ExecuteAsync(args);
    }
    
    /// <summary>
    /// The angle is rounded to one decimal before sending, so 90.46 becomes 90.5.
    /// </summary>
    private void OnBendAngleVmChanged(string obj)
    {
        if (_blockVmEdits)
            return;

        if (!_stringValueParser.TryParseDouble(obj, out var val))
            return;
        var args = new TubeControllerBendCommandArgs<double>
        {
            BendNumber = _tubeController.ActiveState.Bend?.BendNumber ?? 0,
            Argument = Math.Round(val, 1),
        };
        _ = _tubeController.SetBendAngleCommand.ExecuteAsync(args);
    }

    /// <summary>
    /// Unparsable text and values outside 0 to 200 are invalid. Both bounds are inclusive, so 200
    /// is accepted and 200.1 is rejected.
    /// </summary>
    private ValidationResult ValidateBendAngle(string arg)
    {
        if (!_stringValueParser.TryParseDouble(arg, out var val) || val < 0.0 || val > 200)
            return new ValidationResult
            {
                IsValid = false,
                ValidationMessage = "Bend angle must be between 0 and 200",
            };
        return new ValidationResult
        {
            IsValid = true,
        };
    }
    
    /// <summary>
    /// Rounded to one decimal like the bend angle, while the index position is not rounded.
    /// </summary>
    private void OnIndexerAngleDegreesVmChanged(string obj)
    {
        if (_blockVmEdits)
            return;

        if (!_stringValueParser.TryParseDouble(obj, out var val))
            return;
        var args = new TubeControllerBendCommandArgs<double>
        {
            BendNumber = _tubeController.ActiveState.Bend?.BendNumber ?? 0,
            Argument = Math.Round(val, 1),
        };
        _ = _tubeController.SetBendIndexAngleCommand.ExecuteAsync(args);
    }

    /// <summary>
    /// Ignored unless the override is on. The argument is a nullable double because null is what
    /// clears the override.
    /// </summary>
    private void OnSpringBackAngleDegreesVmChanged(string obj)
    {
        if (_blockVmEdits || !OverrideSpringBackAngle)
            return;

        if (!_stringValueParser.TryParseDouble(obj, out var val))
            return;
        var args = new TubeControllerBendCommandArgs<double?>
        {
            BendNumber = _tubeController.ActiveState.Bend?.BendNumber ?? 0,
            Argument = Math.Round(val, 1),
        };
        _ = _tubeController.SetBendOverrideSpringBackAngleCommand.ExecuteAsync(args);
    }
    
    /// <summary>
    /// Mirrors the springback handler, gated on OverrideLoadAngle and sent through the load angle
    /// override command.
    /// </summary>
    private void OnLoadAngleDegreesVmChanged(string obj)
    {
        if (_blockVmEdits || !OverrideLoadAngle)
            return;

        if (!_stringValueParser.TryParseDouble(obj, out var val))
            return;
        var args = new TubeControllerBendCommandArgs<double?>
        {
            BendNumber = _tubeController.ActiveState.Bend?.BendNumber ?? 0,
            Argument = Math.Round(val, 1),
        };
        _ = _tubeController.SetBendOverrideLoadAngleCommand.ExecuteAsync(args);
    }

    /// <summary>
    /// No parsing is done, so null or empty text goes to the controller unchanged.
    /// </summary>
    private void OnNoteVmChanged(string? value)
    {
        if (_blockVmEdits)
            return;

        var args = new TubeControllerBendCommandArgs<string>
        {
            BendNumber = _tubeController.ActiveState.Bend?.BendNumber ?? 0,
            Argument = value,
        };
        _ = _tubeController.SetBendNoteCommand.ExecuteAsync(args);
    }
    
    /// <summary>
    /// Turning the override on only unlocks the field, and nothing is sent until a value is typed.
    /// Turning it off outside UpdateVms sends null to clear the bend's springback override.
    /// </summary>
    partial void OnOverrideSpringBackAngleChanged(bool value)
    {
        SpringBackAngleDegreesVm.IsReadOnly = !value;
        if (value || _blockVmEdits)
            return;

        var args = new TubeControllerBendCommandArgs<double?>
        {
            BendNumber = _tubeController.ActiveState.Bend?.BendNumber ?? 0,
            Argument = null,
        };
        _ = _tubeController.SetBendOverrideSpringBackAngleCommand.ExecuteAsync(args);
    }
    
    /// <summary>
    /// Same rules as the springback toggle, applied to the load angle field and command.
    /// </summary>
    partial void OnOverrideLoadAngleChanged(bool value)
    {
        LoadAngleDegreesVm.IsReadOnly = !value;
        if (value || _blockVmEdits)
            return;
        
        var args = new TubeControllerBendCommandArgs<double?>
        {
            BendNumber = _tubeController.ActiveState.Bend?.BendNumber ?? 0,
            Argument = null,
        };
        _ = _tubeController.SetBendOverrideLoadAngleCommand.ExecuteAsync(args);
    }
}
