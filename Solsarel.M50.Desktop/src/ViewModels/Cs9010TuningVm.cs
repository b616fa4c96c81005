/*
 * Edits the closed-loop gain settings of a single-axis cylinder controller, pushes them to the
 * device, and shows live spindle position, PWM duty, trace and pump state. On activation it loads
 * the stored gain maps, fills the entry fields from the first one, and starts a device session in
 * the background. That session enables the device, reads the PWM maximum duty and starts
 * auto-polling. Each polled sample arrives through ProcessDataReceived and updates the read-only
 * fields and button states. Commands read gains from the device, validate and write them (saving
 * to the selected map first), persist all maps, arm the trace log and download it. IsActive and an
 * interlocked flag keep background setup from restarting polling after deactivation or running
 * twice at once.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Collections;
using Solsarel.Core.Parsing;
using Solsarel.Data;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.Industrial.Bus.Drivers;
using Solsarel.M50.Desktop.Drivers;
using Solsarel.M50.Desktop.Machine;

namespace Solsarel.M50.Desktop.ViewModels;

[SuppressMessage("Style", "MVVMTK0045")]
[SuppressMessage("Style", "MVVMTK0034")]
public partial class Cs9010TuningVm : ViewModelBase
{
    private readonly Cs9010Service _m50Service;
    private readonly IRepository<SingleAxisCylinderGainMap> _gainMapRepository;
    private readonly IStringValueParser _stringParser;
    private readonly IStringFormatter _stringFormatter;

    /// <summary>
    /// Name of the file on the device that DownloadLogFile fetches and parses into LogEntries.
    /// </summary>
    private const string RemoteFilename = "trace_log";
    /// <summary>
    /// PumpButtonText shows PumpOnText while the motor output bit is clear and PumpOffText while it
    /// is set, so the label names the action a press performs.
    /// </summary>
    private const string PumpOnText = "Pump On";
    private const string PumpOffText = "Pump Off";

    [ObservableProperty]
    private string _message = string.Empty;

    [ObservableProperty]
    private string _armLogButtonText = "Arm Trace";

    [ObservableProperty]
    private bool _armLogEnabled = true;

    [ObservableProperty]
    private string _pumpButtonText = "Pump On";

    [ObservableProperty]
    private SingleAxisCylinderGainMap? _selectedGainMap;

    /// <summary>
    /// Holds 0 or 1 and is swapped with Interlocked, so only one
    /// EnsureDeviceSessionInitializedAsync runs at a time even when activation and a Ready
    /// connection event start it together.
    /// </summary>
    private int _deviceSessionInitializationInProgress;

    public RangeObservableCollection<SingleAxisCylinderGainMap> AvailableGainMaps { get; } = [];

    public TitledTextBoxEntryVm KpVm { get; }
    public TitledTextBoxEntryVm KiVm { get; }
    public TitledTextBoxEntryVm KdVm { get; }
    public TitledTextBoxEntryVm IntegralLimitVm { get; }
    public TitledTextBoxEntryVm TargetDegreesVm { get; }
    public TitledTextBoxEntryVm SpindleDegreesVm { get; }
    public TitledTextBoxEntryVm TargetToleranceDegreesVm { get; }
    public TitledTextBoxEntryVm PwmBandDegreesVm { get; }
    public TitledTextBoxEntryVm PwmMinDutyVm { get; }
    public TitledTextBoxEntryVm PwmMaxDutyVm { get; }
    public TitledTextBoxEntryVm PwmDutyVm { get; }
    public TitledTextBoxEntryVm ValveTimeConstantMsVm { get; }
    public List<Cs9010TraceLogEntry> LogEntries { get; private set; }

    public Cs9010TuningVm(
        Cs9010Service m50Service,
        IStringValueParser stringParser,
        IStringFormatter stringFormatter,
        IRepository<SingleAxisCylinderGainMap> gainMapRepository)
    {
        _m50Service = m50Service;
        _stringParser = stringParser;
        _stringFormatter = stringFormatter;
        _gainMapRepository = gainMapRepository;

        // Every entry uses the integer keypad. Spindle, PWM Max and PWM Duty are read-only because
        // only device reads fill them. Target is the only field with a starting value.
        KpVm = new TitledTextBoxEntryVm
        {
            Title = "Kp",
            VirtualKeyboardTag = new()
            {
                KeyboardType = Gui.Avalonia.VirtualKeyboard.VirtualKeyboardType.IntKeypad
            },
            IsReadOnly = false
        };

        KiVm = new TitledTextBoxEntryVm
        {
            Title = "Ki",
            VirtualKeyboardTag = new()
            {
                KeyboardType = Gui.Avalonia.VirtualKeyboard.VirtualKeyboardType.IntKeypad
            },
            IsReadOnly = false
        };

        KdVm = new TitledTextBoxEntryVm
        {
            Title = "Kd",
            VirtualKeyboardTag = new()
            {
                KeyboardType = Gui.Avalonia.VirtualKeyboard.VirtualKeyboardType.IntKeypad
            },
            IsReadOnly = false
        };

        IntegralLimitVm = new TitledTextBoxEntryVm
        {
            Title = "Integral Limit",
            VirtualKeyboardTag = new()
            {
                KeyboardType = Gui.Avalonia.VirtualKeyboard.VirtualKeyboardType.IntKeypad
            },
            IsReadOnly = false
        };

        TargetDegreesVm = new TitledTextBoxEntryVm
        {
            Title = "Target",
            VirtualKeyboardTag = new()
            {
                KeyboardType = Gui.Avalonia.VirtualKeyboard.VirtualKeyboardType.IntKeypad
            },
            IsReadOnly = false,
            Value = "90.0"
        };

        TargetToleranceDegreesVm = new TitledTextBoxEntryVm
        {
            Title = "Tolerance",
            VirtualKeyboardTag = new()
            {
                KeyboardType = Gui.Avalonia.VirtualKeyboard.VirtualKeyboardType.IntKeypad
            },
            IsReadOnly = false
        };

        SpindleDegreesVm = new TitledTextBoxEntryVm
        {
            Title = "Spindle",
            VirtualKeyboardTag = new()
            {
                KeyboardType = Gui.Avalonia.VirtualKeyboard.VirtualKeyboardType.IntKeypad
            },
            IsReadOnly = true
        };

        PwmBandDegreesVm = new TitledTextBoxEntryVm
        {
            Title = "PWM Band",
            VirtualKeyboardTag = new()
            {
                KeyboardType = Gui.Avalonia.VirtualKeyboard.VirtualKeyboardType.IntKeypad
            },
            IsReadOnly = false
        };

        PwmMinDutyVm = new TitledTextBoxEntryVm
        {
            Title = "PWM Min",
            VirtualKeyboardTag = new()
            {
                KeyboardType = Gui.Avalonia.VirtualKeyboard.VirtualKeyboardType.IntKeypad
            },
            IsReadOnly = false
        };

        PwmMaxDutyVm = new TitledTextBoxEntryVm
        {
            Title = "PWM Max",
            VirtualKeyboardTag = new()
            {
                KeyboardType = Gui.Avalonia.VirtualKeyboard.VirtualKeyboardType.IntKeypad
            },
            IsReadOnly = true
        };

        PwmDutyVm = new TitledTextBoxEntryVm
        {
            Title = "PWM Duty",
            VirtualKeyboardTag = new()
            {
                KeyboardType = Gui.Avalonia.VirtualKeyboard.VirtualKeyboardType.IntKeypad
            },
            IsReadOnly = true
        };

        ValveTimeConstantMsVm = new TitledTextBoxEntryVm
        {
            Title = "Valve Time",
            VirtualKeyboardTag = new()
            {
                KeyboardType = Gui.Avalonia.VirtualKeyboard.VirtualKeyboardType.IntKeypad
            },
            IsReadOnly = false
        };
    }

    public override void BindView()
    {
        base.BindView();
        // The handlers are attached only while the view is bound. UnbindView detaches them in
        // reverse order.
        _m50Service.ProcessDataReceived += M50ServiceOnProcessDataReceived;
        _m50Service.ConnectionStateChanged += M50ServiceOnConnectionStateChanged;
    }

    public override void UnbindView()
    {
        _m50Service.ConnectionStateChanged -= M50ServiceOnConnectionStateChanged;
        _m50Service.ProcessDataReceived -= M50ServiceOnProcessDataReceived;
        base.UnbindView();
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        // Clearing first keeps a repeated activation from adding the stored maps a second time.
        AvailableGainMaps.Clear();
        var result = await _gainMapRepository.GetAllAsync(query => query);
        AvailableGainMaps.AddRange(result);
        // Assigning SelectedGainMap already raises OnSelectedGainMapChanged when the value
        // differs. The explicit call below also covers the case where the first map equals the
        // current selection, because the generated setter then skips the hook.
        SelectedGainMap = AvailableGainMaps.FirstOrDefault();
        if (SelectedGainMap is not null)
        {
            UpdateGainVmsFromMap(SelectedGainMap);
        }

        // Not awaited, so activation finishes without waiting on device I/O. Failures inside the
        // task are not seen here.
        _ = EnsureDeviceSessionInitializedAsync();
    }

    public override async Task OnDeactivatedAsync()
    {
        // Polling stops and the device is disabled before the maps are saved and the list is
        // cleared. The save has to run before the clear, because it only walks the maps still in
        // AvailableGainMaps. IsActive is cleared first, so a setup still awaiting does not restart
        // polling.
        IsActive = false;
        _m50Service.StopAutoPoll();
        await _m50Service.TryWriteEnable(false);
        SaveGainMapsToRepository();
        AvailableGainMaps.Clear();
        await base.OnDeactivatedAsync();
    }

    private void SaveGainMapsToRepository()
    {
        // The stored maps are fetched once and matched by Guid. Maps unknown to the store are
        // inserted, and changed maps (by ValueEquals) are updated. Unchanged maps cause no write.
        // Stored maps no longer in AvailableGainMaps are left untouched, and an empty list writes
        // nothing.
        var existingGainMaps = _gainMapRepository.GetAll();
        foreach (var viewGainMap in AvailableGainMaps)
        {
            var existingGainMap = existingGainMaps.FirstOrDefault(x => x.Guid == viewGainMap.Guid);
            if (existingGainMap is null)
            {
                _gainMapRepository.Insert(viewGainMap);
            }
            else if (!viewGainMap.ValueEquals(existingGainMap))
            {
                _gainMapRepository.Update(viewGainMap);
            }
        }
    }

    /// <summary>
    /// Runs from the generated SelectedGainMap setter. Clearing the selection leaves the entry
    /// fields showing the last map's values.
    /// </summary>
    partial void OnSelectedGainMapChanged(SingleAxisCylinderGainMap? value)
    {
        if (value is null)
        {
            return;
        }

        UpdateGainVmsFromMap(value);
    }

    private void M50ServiceOnProcessDataReceived(object? sender, Cs9010ProcessData e)
    {
        // The updates are queued on the UI thread, so the service can raise this event from any
        // thread without touching bound properties off it.
        Dispatcher.UIThread.Post(() =>
        {
            SpindleDegreesVm.Value = e.SpindlePosition.ToString("F1");
            PwmDutyVm.Value = e.PwmDutyCycle.ToString();
            // LogArmed is tested before Logging, so a word with both bits set shows "Armed". Only
            // when neither bit is set is the arm button enabled again.
            if (e.StatusWord.HasFlag(StatusWordBits.LogArmed))
            {
                ArmLogButtonText = "Armed";
                ArmLogEnabled = false;
            }
            else if (e.StatusWord.HasFlag(StatusWordBits.Logging))
            {
                ArmLogButtonText = "Logging";
                ArmLogEnabled = false;
            }
            else
            {
                ArmLogEnabled = true;
                ArmLogButtonText = "Arm Trace";
            }

            PumpButtonText = e.Outputs.HasFlag(OutputWordBits.MotorOutput) ? PumpOffText : PumpOnText;
        });
    }

    private void M50ServiceOnConnectionStateChanged(object? sender, Cs9010ConnectionState state)
    {
        // Setup is restarted only when the link reaches Ready while the page is active. Other
        // states and inactive pages are ignored.
        if (state != Cs9010ConnectionState.Ready || !IsActive)
        {
            return;
        }

        _ = EnsureDeviceSessionInitializedAsync();
    }

    private async Task EnsureDeviceSessionInitializedAsync()
    {
        if (!IsActive)
        {
            return;
        }

        // Exchange returns the previous value. A 1 means another run holds the flag, so this call
        // leaves without doing anything.
        if (Interlocked.Exchange(ref _deviceSessionInitializationInProgress, 1) == 1)
        {
            return;
        }

        try
        {
            await _m50Service.TryWriteEnable(true);
            var (result, maxDutyCycle) = await _m50Service.TryReadObjectAsync(Cs9010ObjectIndex.PwmMaxDutyCount);
            // Here success is tested as exactly 0, while ReadObjectValue treats any non-negative
            // result as usable. A failed read is silent and leaves PWM Max unchanged.
            if (result == 0)
            {
                PwmMaxDutyVm.Value = maxDutyCycle.ToString();
            }

            // Deactivation can happen during the awaits above. Checking again here keeps polling
            // from starting after OnDeactivatedAsync has stopped it.
            if (!IsActive)
            {
                return;
            }

            _m50Service.StartAutoPoll();
        }
        finally
        {
            // Reset in finally so an exception from a device call does not leave the flag at 1 and
            // block every later setup.
            Interlocked.Exchange(ref _deviceSessionInitializationInProgress, 0);
        }
    }

    /// <summary>
    /// Wraps a device read so any negative result also sets Message. The caller still receives the
    /// raw result and decides whether to use the value.
    /// </summary>
    private async Task<(int Result, uint Value)> ReadObjectValue(Cs9010ObjectIndex index)
    {
        var (result, value) = await _m50Service.TryReadObjectAsync(index);
        if (result < 0)
        {
            Message = $"Error: Failed to get object {index}";
        }

        return (result, value);
    }

    [RelayCommand]
    private async Task ReadGains()
    {
        Message = string.Empty;

        // Each object is read in turn and a failed read leaves its field unchanged, so one failure
        // does not stop the rest. A later failure's Message replaces an earlier one.
        var (kpResult, kp) = await ReadObjectValue(Cs9010ObjectIndex.Kp);
        if (kpResult >= 0)
        {
            // The raw value is a uint reinterpreted as int so signed gains display correctly. For
            // example, 4294967295 shows as -1.
            KpVm.Value = ((int)kp).ToString();
        }

        var (kiResult, ki) = await ReadObjectValue(Cs9010ObjectIndex.Ki);
        if (kiResult >= 0)
        {
            KiVm.Value = ((int)ki).ToString();
        }

        var (kdResult, kd) = await ReadObjectValue(Cs9010ObjectIndex.Kd);
        if (kdResult >= 0)
        {
            KdVm.Value = ((int)kd).ToString();
        }

        var (integralLimitResult, integralLimit) = await ReadObjectValue(Cs9010ObjectIndex.SpindleErrorIntegralLimit);
        if (integralLimitResult >= 0)
        {
            IntegralLimitVm.Value = ((int)integralLimit).ToString();
        }

        var (maxDutyCycleResult, maxDutyCycle) = await ReadObjectValue(Cs9010ObjectIndex.PwmMaxDutyCount);
        if (maxDutyCycleResult >= 0)
        {
            PwmMaxDutyVm.Value = maxDutyCycle.ToString();
        }

        var (minDutyCycleResult, minDutyCycle) = await ReadObjectValue(Cs9010ObjectIndex.PwmMinDutyCount);
        if (minDutyCycleResult >= 0)
        {
            PwmMinDutyVm.Value = minDutyCycle.ToString();
        }

        var (targetToleranceResult, targetTolerance) = await ReadObjectValue(Cs9010ObjectIndex.TargetTolerance);
        if (targetToleranceResult >= 0)
        {
            // Tolerance and PWM band come back in encoder counts and are shown in degrees through
            // the formatter. This is the reverse of the conversion AssignGains applies.
            TargetToleranceDegreesVm.Value = _stringFormatter.FormatAngle(((int)targetTolerance).ConvertEncoderToDegrees());
        }

        var (pwmRangeResult, pwmRange) = await ReadObjectValue(Cs9010ObjectIndex.PwmControlBand);
        if (pwmRangeResult >= 0)
        {
            PwmBandDegreesVm.Value = _stringFormatter.FormatAngle(((int)pwmRange).ConvertEncoderToDegrees());
        }

        var (valveTimeConstantResult, valveTimeConstant) = await ReadObjectValue(Cs9010ObjectIndex.ValveTimeConstantMs);
        if (valveTimeConstantResult >= 0)
        {
            ValveTimeConstantMsVm.Value = valveTimeConstant.ToString();
        }
    }

    private async Task<int> AssignObjectValue(Cs9010ObjectIndex index, uint value)
    {
        var result = await _m50Service.TryWriteObjectAsync(index, value);
        if (result < 0)
        {
            Message = $"Error: Failed to set object at {index} to {value}";
        }

        return result;
    }

    [RelayCommand]
    private async Task PumpTogglePower()
    {
        // Toggles from the last polled MotorOutput state, so a press before the next poll sample
        // arrives can act on stale state.
        await _m50Service.TrySetMotorState(!_m50Service.ProcessData.MotorOutput);
    }

    private string GetParseErrorMessage(string propertyName)
    {
        return $"Error: {propertyName} value is invalid";
    }

    [RelayCommand]
    private async Task AssignGains()
    {
        Message = string.Empty;

        if (SelectedGainMap is null)
        {
            Message = "Error: Gain map must be selected";
            return;
        }

        // Fields are checked in a fixed order and the first one that fails to parse is reported.
        // Nothing is stored or written unless all nine parse.
        if (!_stringParser.TryParseInt(KpVm.Value, out var kp))
        {
            Message = GetParseErrorMessage("Kp");
            return;
        }

        if (!_stringParser.TryParseInt(KiVm.Value, out var ki))
        {
            Message = GetParseErrorMessage("Ki");
            return;
        }

        if (!_stringParser.TryParseInt(KdVm.Value, out var kd))
        {
            Message = GetParseErrorMessage("Kd");
            return;
        }

        if (!_stringParser.TryParseInt(IntegralLimitVm.Value, out var integralLimit))
        {
            Message = GetParseErrorMessage("Integral Limit");
            return;
        }

        if (!_stringParser.TryParseDouble(TargetDegreesVm.Value, out var targetDegrees))
        {
            Message = GetParseErrorMessage("Target");
            return;
        }

        if (!_stringParser.TryParseDouble(PwmBandDegreesVm.Value, out var pwmBandDegrees))
        {
            Message = GetParseErrorMessage("PWM Band");
            return;
        }

        if (!_stringParser.TryParseDouble(TargetToleranceDegreesVm.Value, out var targetToleranceDegrees))
        {
            Message = GetParseErrorMessage("Target Tolerance");
            return;
        }

        if (!_stringParser.TryParseInt(ValveTimeConstantMsVm.Value, out var valveTimeConstant))
        {
            Message = GetParseErrorMessage("Valve Constant");
            return;
        }

        if (!_stringParser.TryParseInt(PwmMinDutyVm.Value, out var pwmMinDuty))
        {
            Message = GetParseErrorMessage("PWM Min Duty");
            return;
        }

        // The selected map is changed and saved before any device write, so it keeps the new
        // values even if a later write fails. Target is not part of the map and only goes to the
        // device.
        SelectedGainMap.Kp = kp;
        SelectedGainMap.Ki = ki;
        SelectedGainMap.Kd = kd;
        SelectedGainMap.IntegralLimit = integralLimit;
        // In C#'s default unchecked context, casting a negative int to uint wraps. For example, -1
        // becomes 4294967295.
        SelectedGainMap.PwmMinimumDutyCycle = (uint)pwmMinDuty;
        SelectedGainMap.PwmControlBand = pwmBandDegrees.ConvertDegreesToEncoder();
        SelectedGainMap.TargetTolerance = targetToleranceDegrees.ConvertDegreesToEncoder();
        SelectedGainMap.ValveConstantMs = (uint)valveTimeConstant;
        await _gainMapRepository.UpdateAsync(SelectedGainMap);

        // Writes stop at the first result other than 0. A positive result also ends the chain, but
        // AssignObjectValue sets Message only for negative results, so that stop has no message.
        if (await AssignObjectValue(Cs9010ObjectIndex.ProgramTarget, (uint)targetDegrees.ConvertDegreesToEncoder()) != 0) return;
        if (await AssignObjectValue(Cs9010ObjectIndex.Kp, (uint)kp) != 0) return;
        if (await AssignObjectValue(Cs9010ObjectIndex.Ki, (uint)ki) != 0) return;
        if (await AssignObjectValue(Cs9010ObjectIndex.Kd, (uint)kd) != 0) return;
        if (await AssignObjectValue(Cs9010ObjectIndex.SpindleErrorIntegralLimit, (uint)integralLimit) != 0) return;
        if (await AssignObjectValue(Cs9010ObjectIndex.PwmMinDutyCount, (uint)pwmMinDuty) != 0) return;
        if (await AssignObjectValue(Cs9010ObjectIndex.PwmControlBand, (uint)SelectedGainMap.PwmControlBand) != 0) return;
        if (await AssignObjectValue(Cs9010ObjectIndex.TargetTolerance, (uint)SelectedGainMap.TargetTolerance) != 0) return;
        await AssignObjectValue(Cs9010ObjectIndex.ValveTimeConstantMs, SelectedGainMap.ValveConstantMs);
    }

    /// <summary>
    /// Fills only the fields a gain map holds. Target, Spindle, PWM Max and PWM Duty keep their
    /// current text.
    /// </summary>
    private void UpdateGainVmsFromMap(SingleAxisCylinderGainMap gainMap)
    {
        KpVm.Value = gainMap.Kp.ToString();
        KiVm.Value = gainMap.Ki.ToString();
        KdVm.Value = gainMap.Kd.ToString();
        IntegralLimitVm.Value = gainMap.IntegralLimit.ToString();
        PwmMinDutyVm.Value = gainMap.PwmMinimumDutyCycle.ToString();
        TargetToleranceDegreesVm.Value = _stringFormatter.FormatAngle(gainMap.TargetTolerance.ConvertEncoderToDegrees());
        PwmBandDegreesVm.Value = _stringFormatter.FormatAngle(gainMap.PwmControlBand.ConvertEncoderToDegrees());
        ValveTimeConstantMsVm.Value = gainMap.ValveConstantMs.ToString();
    }

    [RelayCommand]
    private void SaveGains()
    {
        // Persists every map in AvailableGainMaps, including edits from AssignGains to the
        // selected map.
        SaveGainMapsToRepository();
    }

    [RelayCommand]
    private async Task DownloadLogFile()
    {
        Message = "Reading file...";
        // Polling is paused for the file transfer and resumed afterwards only if the page is still
        // active, so a deactivation during the download does not restart it.
        _m50Service.StopAutoPoll();
        var (code, message, data) = await _m50Service.DownloadFileAsync(RemoteFilename);
        if (code >= 0)
        {
            // LogEntries is replaced only on a non-negative code. On failure the previously parsed
            // entries stay in place.
            LogEntries = Cs9010TraceLogEntry.ParseEntriesFromFile(data);
        }

        if (IsActive)
            _m50Service.StartAutoPoll();
        // The service's message is shown whether the download succeeded or failed.
        Message = message;
    }

    [RelayCommand]
    private async Task ArmLog()
    {
        // Only a negative result is reported. The Armed and Logging button states follow from the
        // status word in later polled samples, not from this call.
        if (await _m50Service.TryArmLog() < 0)
        {
            Message = "Error: Failed to arm log.";
        }
    }
}
