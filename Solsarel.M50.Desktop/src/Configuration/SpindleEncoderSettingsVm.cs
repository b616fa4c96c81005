/*
 * Drives a settings page for calibrating the spindle encoder offset on the controller reached
 * through Cs9010Service. On activation it caches the selected angle in encoder counts and shows
 * the stored offset. It then brings the device offset in line with application settings and starts
 * auto polling. Each process data event refreshes the two read-only position boxes and re-checks
 * whether Measure Offset may run. Measure Offset derives an offset from the live sensor counts and
 * hands off to SaveCalibration, which validates the entry, persists it and writes it to the
 * controller; a failed write is kept as one pending value and retried when the page activates or
 * the connection becomes Ready.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core.Configuration;
using Solsarel.Core.Parsing;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.Gui.Avalonia.VirtualKeyboard;
using Solsarel.Industrial.Bus.Drivers;
using Solsarel.M50.Desktop.Drivers;
using Solsarel.M50.Desktop.ViewModels;
using Microsoft.Extensions.Logging;

namespace Solsarel.M50.Desktop.Configuration;

public partial class SpindleEncoderSettingsVm : SettingsBaseVm
{
    /// <summary>
    /// Half-width of the calibration window, in counts: 10 degrees run through the same conversion
    /// used everywhere else. Offsets are accepted within ±this value, and Measure Offset needs the
    /// raw position strictly inside it around the target.
    /// </summary>
    private static readonly int MaxEncoderOffsetCounts = M50Helpers.ConvertDegreesToEncoder(10);
    private readonly ApplicationSettings _applicationSettings;
    private readonly ILogger<SpindleEncoderSettingsVm> _logger;
    private readonly IStringFormatter _stringFormatter;
    private readonly IStringValueParser _stringValueParser;
    /// <summary>
    /// Backs the generated CanSaveCalibration property. It is recomputed on each user edit of the
    /// offset box and after every save.
    /// </summary>
    [ObservableProperty] private bool _canSaveCalibration;
    /// <summary>
    /// Set only around programmatic writes to the offset box, so OnEncoderCalibrationOffsetChanged
    /// ignores those writes and does not clear Message or recompute CanSaveCalibration.
    /// </summary>
    private bool _blockCanSaveUpdates;
    /// <summary>
    /// Target angle in counts, read by CanMeasureOffset on every process data update. It stays 0
    /// until activation or the first angle change parses successfully.
    /// </summary>
    private int _targetCalibratedPositionCounts;
    /// <summary>
    /// 0/1 flag swapped with Interlocked so only one EnsureEncoderLiveSetupAsync runs at a time;
    /// overlapping callers return at once.
    /// </summary>
    private int _initializationInProgress;
    /// <summary>
    /// Guards reads and writes of _pendingCalibrationOffsetCounts, which the save path and the
    /// flush loop both touch across awaits.
    /// </summary>
    private readonly object _pendingCalibrationLock = new();
    /// <summary>
    /// Holds at most one offset waiting for the controller. A later failed write overwrites an
    /// earlier one, and null means nothing is pending.
    /// </summary>
    private int? _pendingCalibrationOffsetCounts;
    /// <summary>
    /// 0/1 reentrancy flag for FlushPendingCalibrationOffsetAsync, swapped the same way as
    /// _initializationInProgress.
    /// </summary>
    private int _pendingCalibrationFlushInProgress;

    public SpindleEncoderSettingsVm(Cs9010Service m50Service,
        ApplicationSettings applicationSettings,
        IStringFormatter stringFormatter,
        IStringValueParser stringValueParser,
        ILogger<SpindleEncoderSettingsVm> logger) : base(m50Service)
    {
        _applicationSettings = applicationSettings;
        _stringFormatter = stringFormatter;
        _stringValueParser = stringValueParser;
        _logger = logger;
        // Only this entry is editable and has a change callback; the raw and spindle boxes below
        // are read-only displays filled from process data.
        EncoderCalibrationOffsetVm = new TitledTextBoxEntryVm
        {
            Title = "Encoder Calibration Offset",
            VirtualKeyboardTag = new VirtualKeyboardTag { KeyboardType = VirtualKeyboardType.NumericDecimal },
            CenterContent = true,
            ChangedCallback = OnEncoderCalibrationOffsetChanged
        };

        RawEncoderPositionVm = new TitledTextBoxEntryVm
        {
            Title = "Raw Encoder Position",
            VirtualKeyboardTag = new VirtualKeyboardTag { KeyboardType = VirtualKeyboardType.NumericDecimal },
            IsReadOnly = true,
            CenterContent = true
        };

        SpindlePositionVm = new TitledTextBoxEntryVm
        {
            Title = "Spindle Position",
            VirtualKeyboardTag = new VirtualKeyboardTag { KeyboardType = VirtualKeyboardType.NumericDecimal },
            IsReadOnly = true,
            CenterContent = true
        };
    }


    /// <summary>
    /// Offered as strings and turned into degrees by TryParseDouble wherever the selection is used.
    /// </summary>
    public string[] AvailableCalibrationPositions { get; } = ["45.0", "90.0"];
    

    /// <summary>
    /// The default equals the first entry in AvailableCalibrationPositions. The counts cache is not
    /// derived from it until OnActivatedAsync runs.
    /// </summary>
    [ObservableProperty] private string _targetCalibratedPosition = "45.0";

    // A newly selected angle replaces the cached target counts, and Measure Offset's window check
    // is evaluated again against it.
    partial void OnTargetCalibratedPositionChanged(string value)
    {
        if (_stringValueParser.TryParseDouble(value, out var calibrateableDegrees))
            _targetCalibratedPositionCounts = M50Helpers.ConvertDegreesToEncoder(calibrateableDegrees);
        // Runs even when parsing fails, so the button state follows the kept cached target.
        MeasureOffsetCommand.NotifyCanExecuteChanged();
    }

    public TitledTextBoxEntryVm EncoderCalibrationOffsetVm { get; }
    public TitledTextBoxEntryVm RawEncoderPositionVm { get; }
    public TitledTextBoxEntryVm SpindlePositionVm { get; }

    public string Step1Text => "1. Select calibration angle";

    public string Step2Text =>
        $"2. Adjust raw encoder position within\r\n+/- {_stringFormatter.FormatAngle(M50Helpers.ConvertEncoderToDegrees(MaxEncoderOffsetCounts))} degrees of calibration angle";

    public string Step3Text => "3. Press Measure Offset or enter a value and press Save";
    public string Step4Text => "4. Verify spindle position matches calibration angle";


    public override void BindView()
    {
        base.BindView();
        // Both handlers stay attached until UnbindView, which detaches them in reverse order
        // before calling the base.
        M50Service.ProcessDataReceived += M50Service_ProcessDataReceived;
        M50Service.ConnectionStateChanged += M50ServiceOnConnectionStateChanged;
    }

    public override void UnbindView()
    {
        M50Service.ConnectionStateChanged -= M50ServiceOnConnectionStateChanged;
        M50Service.ProcessDataReceived -= M50Service_ProcessDataReceived;
        base.UnbindView();
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        // The target counts are cached here and on each change of the angle, because
        // CanMeasureOffset compares against them on every process data update. If parsing fails,
        // the previous value is kept.
        if (_stringValueParser.TryParseDouble(TargetCalibratedPosition, out var calibrateableDegrees))
            _targetCalibratedPositionCounts = M50Helpers.ConvertDegreesToEncoder(calibrateableDegrees);
        LoadOffsetFromSettings();
        // Both calls are started without awaiting. Each has its own reentrancy guard and IsActive
        // check, so they can overlap with the same calls made from the connection handler.
        _ = EnsureEncoderLiveSetupAsync();
        _ = FlushPendingCalibrationOffsetAsync();
    }

    private void LoadOffsetFromSettings()
    {
        // Null settings leave the offset box as it was.
        var settings = _applicationSettings.Get<SpindleEncoderSettings>();
        if (settings is null)
            return;
        _blockCanSaveUpdates = true;
        // Settings store counts, and the box shows degrees, so the value is converted and
        // formatted for display.
        EncoderCalibrationOffsetVm.Value = _stringFormatter.FormatAngle(
            M50Helpers.ConvertEncoderToDegrees(settings.EncoderCalibrationOffsetCounts));
        _blockCanSaveUpdates = false;
    }

    public override async Task OnDeactivatedAsync()
    {
        // Polling is stopped before base deactivation; EnsureEncoderLiveSetupAsync restarts it on
        // the next activation.
        M50Service.StopAutoPoll();
        await base.OnDeactivatedAsync();
    }

    private void M50Service_ProcessDataReceived(object? sender, Cs9010ProcessData e)
    {
        // Dispatcher.UIThread.Post queues the updates on the Avalonia UI thread, so the bound
        // entries and the command's can-execute change are raised there.
        Dispatcher.UIThread.Post(() =>
        {
            // SpindlePosition is formatted directly as an angle, while the raw sensor counts are
            // first converted to degrees.
            SpindlePositionVm.Value = _stringFormatter.FormatAngle(e.SpindlePosition);
            RawEncoderPositionVm.Value =
                _stringFormatter.FormatAngle(M50Helpers.ConvertEncoderToDegrees(e.EncoderSensorPositionCounts));
            MeasureOffsetCommand.NotifyCanExecuteChanged();
        });
    }

    private void M50ServiceOnConnectionStateChanged(object? sender, Cs9010ConnectionState state)
    {
        // Only the transition to Ready triggers setup and the pending flush; the IsActive check
        // then skips pages that are not showing.
        if (state != Cs9010ConnectionState.Ready)
            return;
        if (!IsActive)
            return;
        _ = EnsureEncoderLiveSetupAsync();
        _ = FlushPendingCalibrationOffsetAsync();
    }

    private async Task EnsureEncoderLiveSetupAsync()
    {
        if (!IsActive)
            return;
        // Exchange returns the old flag, so a result of 1 means another setup is already running
        // and this call does nothing.
        if (Interlocked.Exchange(ref _initializationInProgress, 1) == 1)
            return;
        try
        {
            await SyncDeviceWithSettingsAsync();
            // CalibratePot is written before auto polling starts. The value 1023 is sent as given.
            // The Solsarel.Industrial.Bus object dictionary has no CalibratePot object, so this write is left out:
            // await AssignObjectValue(Cs9010ObjectIndex.CalibratePot, 1023u);
            if (!IsActive)
                return;
            M50Service.StartAutoPoll();
        }
        finally
        {
            // Reset in finally, so a throw from the sync cannot leave setup blocked for later
            // activations.
            Interlocked.Exchange(ref _initializationInProgress, 0);
        }
    }

    private async Task SyncDeviceWithSettingsAsync()
    {
        var settings = _applicationSettings.Get<SpindleEncoderSettings>();
        if (settings is null)
            return;
        // The stored settings win: if the device reads back a different offset, the stored value
        // is written; a negative read status skips the sync.
        var readResult = await ReadObjectValue(Cs9010ObjectIndex.EncoderCalibrationOffset);
        if (readResult.status < 0)
            return;
        // The raw object value is cast to int so it can be compared with the stored counts.
        var deviceCalibrationCounts = (int)readResult.value;
        if (deviceCalibrationCounts == settings.EncoderCalibrationOffsetCounts)
            return;
        await QueueOrApplyCalibrationOffsetAsync(settings.EncoderCalibrationOffsetCounts);
    }

    private bool CanMeasureOffset()
    {
        // Empty before the first process data arrives, so the command stays disabled until then.
        if (string.IsNullOrEmpty(RawEncoderPositionVm.Value))
            return false;
        if (!_stringValueParser.TryParseDouble(RawEncoderPositionVm.Value!, out var rawEncoderPosition))
            return false;
        var rawPositionCounts = M50Helpers.ConvertDegreesToEncoder(rawEncoderPosition);
        // Strict comparison: a raw position exactly MaxEncoderOffsetCounts away from the target
        // keeps the command disabled, while ParseEncoderCountsFromDegreesString accepts an offset
        // of exactly that size.
        return Math.Abs(_targetCalibratedPositionCounts - rawPositionCounts) < MaxEncoderOffsetCounts;
    }

    [RelayCommand(CanExecute = nameof(CanMeasureOffset))]
    private async Task MeasureOffset()
    {
        Message = string.Empty;

        if (!_stringValueParser.TryParseDouble(TargetCalibratedPosition, out var calibrateableDegrees))
        {
            Message = $"Error: Unable to parse Target Calibrated Position";
            return;
        }

        var counts = M50Helpers.ConvertDegreesToEncoder(calibrateableDegrees);
        _targetCalibratedPositionCounts = counts;
        // Uses the live ProcessData counts rather than the displayed text. With a target of 500
        // counts and a sensor reading of 480, the offset is 20 counts.
        var desiredOffset = _targetCalibratedPositionCounts - M50Service.ProcessData.EncoderSensorPositionCounts;

        _blockCanSaveUpdates = true;
        // Written with change updates blocked, so SaveCalibration below parses this formatted
        // degree text back into counts.
        EncoderCalibrationOffsetVm.Value = _stringFormatter.FormatAngle(M50Helpers.ConvertEncoderToDegrees(desiredOffset));
        _blockCanSaveUpdates = false;
        await SaveCalibration();
    }

    /// <summary>
    /// On failure it writes the reason into Message and returns (false, 0). Bounds are inclusive,
    /// and max is checked before min.
    /// </summary>
    private (bool success, int offsetCounts) ParseEncoderCountsFromDegreesString(string? value, int min, int max)
    {
        // Parse final calibration offset value (acceptable to abort as early as possible with error messages)
        if (!_stringValueParser.TryParseDouble(value, out var desiredOffsetDegrees))
        {
            Message = $"Error: Unable to parse value: {value}";
            return (false, 0);
        }

        var counts = M50Helpers.ConvertDegreesToEncoder(desiredOffsetDegrees);
        if (counts > max)
        {
            var expectedOffsetValueStr = _stringFormatter.FormatAngle(M50Helpers.ConvertEncoderToDegrees(max));
            Message = $"Error: Offset value {value} is greater than max {expectedOffsetValueStr}";
            return (false, 0);
        }

        if (counts < min)
        {
            var expectedOffsetValueStr = _stringFormatter.FormatAngle(M50Helpers.ConvertEncoderToDegrees(min));
            Message = $"Error: Offset value {value} is less than min {expectedOffsetValueStr}";
            return (false, 0);
        }

        return (true, counts);
    }

    /// <summary>
    /// Returns the service status unchanged; a negative value means failure and also sets an error
    /// Message naming the index and the value in degrees.
    /// </summary>
    private async Task<int> AssignObjectValueEncoderCounts(Cs9010ObjectIndex index, int counts)
    {
        var result = await M50Service.TryWriteObjectAsync(index, counts);
        if (result < 0)
        {
            var expectedOffsetValueStr = _stringFormatter.FormatAngle(M50Helpers.ConvertEncoderToDegrees((int)counts));
            Message = $"Error: Failed to set object at {index} to {expectedOffsetValueStr}";
        }

        return result;
    }

    private async Task QueueOrApplyCalibrationOffsetAsync(int calibrationCounts)
    {
        var result = await AssignObjectValueEncoderCounts(Cs9010ObjectIndex.EncoderCalibrationOffset, calibrationCounts);
        // A successful write clears any older pending value, since the controller now holds the
        // newest offset.
        if (result >= 0)
        {
            lock (_pendingCalibrationLock)
                _pendingCalibrationOffsetCounts = null;
            Message = "Encoder calibration applied to controller.";
            return;
        }

        // On failure the value is parked for FlushPendingCalibrationOffsetAsync and replaces any
        // earlier pending value.
        lock (_pendingCalibrationLock)
            _pendingCalibrationOffsetCounts = calibrationCounts;
        Message = "Calibration saved locally. Pending controller update when connection is ready.";
    }

    private async Task FlushPendingCalibrationOffsetAsync()
    {
        if (!IsActive)
            return;
        if (M50Service.ConnectionState != Cs9010ConnectionState.Ready)
            return;
        if (Interlocked.Exchange(ref _pendingCalibrationFlushInProgress, 1) == 1)
            return;
        try
        {
            while (true)
            {
                int? pendingCounts;
                // The value is copied under the lock, and the lock is not held across the awaited
                // write.
                lock (_pendingCalibrationLock)
                    pendingCounts = _pendingCalibrationOffsetCounts;
                if (pendingCounts is null)
                    break;

                var result = await AssignObjectValueEncoderCounts(Cs9010ObjectIndex.EncoderCalibrationOffset, pendingCounts.Value);
                // A failed write leaves the value pending and ends the loop; the next Ready
                // transition or activation retries it.
                if (result < 0)
                    break;
                // Cleared only if unchanged. If a newer value was queued during the write, it
                // stays, and the loop writes it on the next pass.
                lock (_pendingCalibrationLock)
                    if (_pendingCalibrationOffsetCounts == pendingCounts)
                        _pendingCalibrationOffsetCounts = null;
                Message = "Pending encoder calibration applied to controller.";
            }
        }
        finally
        {
            Interlocked.Exchange(ref _pendingCalibrationFlushInProgress, 0);
        }
    }

    [RelayCommand]
    private async Task SaveCalibration()
    {
        Message = string.Empty;
        if (!_stringValueParser.TryParseDouble(TargetCalibratedPosition, out var calibrateableDegrees))
        {
            Message = $"Error: Unable to parse Target Calibrated Position";
            return;
        }
        var counts = M50Helpers.ConvertDegreesToEncoder(calibrateableDegrees);
        // Returns silently here, with Message already cleared.
        if (EncoderCalibrationOffsetVm.Value is null)
            return;
        //Target calibration position is not set in the Vm's value (it is just grabbed from a pick list)
        //so we need to set it here.
        _targetCalibratedPositionCounts = counts;
        // Offsets outside ±MaxEncoderOffsetCounts are rejected here with a Message, before
        // anything is stored or written.
        var calParseResult = ParseEncoderCountsFromDegreesString(EncoderCalibrationOffsetVm.Value, -MaxEncoderOffsetCounts, MaxEncoderOffsetCounts);
        if (!calParseResult.success) //Message is set by the function
            return;
        await UpdateSettings(calParseResult.offsetCounts);
        await QueueOrApplyCalibrationOffsetAsync(calParseResult.offsetCounts);
        //Allow the user to save this valid value again, but don't allow invalid entries to get through
        CanSaveCalibration = ComputeCanSaveCalibration(EncoderCalibrationOffsetVm.Value);
    }

    /// <summary>
    /// Called by the offset entry on edits; returns early while _blockCanSaveUpdates is set.
    /// </summary>
    private void OnEncoderCalibrationOffsetChanged(string value)
    {
        if (_blockCanSaveUpdates)
            return;
        Message = string.Empty;
        CanSaveCalibration = ComputeCanSaveCalibration(value);
    }

    /// <summary>
    /// True only for parseable text within the ±MaxEncoderOffsetCounts window (inclusive) that
    /// differs from the stored offset; when settings are missing, any in-range value qualifies.
    /// </summary>
    private bool ComputeCanSaveCalibration(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;
        if (!_stringValueParser.TryParseDouble(value, out var calibrateableDegrees))
            return false;
        var encoderOffsetCounts = M50Helpers.ConvertDegreesToEncoder(calibrateableDegrees);
        if (encoderOffsetCounts > MaxEncoderOffsetCounts || encoderOffsetCounts < -MaxEncoderOffsetCounts)
            return false;
        var settings = _applicationSettings.Get<SpindleEncoderSettings>();
        return settings is null || encoderOffsetCounts != settings.EncoderCalibrationOffsetCounts;
    }

    /// <summary>
    /// Changes the settings object in place before saving. If the save throws, the error is only
    /// logged, and the in-memory value stays updated while the caller goes on to write the
    /// controller.
    /// </summary>
    private async Task UpdateSettings(int calibrationCounts)
    {
        var settings = _applicationSettings.Get<SpindleEncoderSettings>();
        if (settings is null)
            return;

        // An unchanged value skips the disk write.
        if (settings.EncoderCalibrationOffsetCounts == calibrationCounts)
            return;

        settings.EncoderCalibrationOffsetCounts = calibrationCounts;
        try
        {
            await _applicationSettings.SaveSettingsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save spindle encoder settings after update");
        }
    }
}
