/*
 * Edits the four pump delays from text boxes, checks each against its range, and stores it in
 * milliseconds in the shared PumpSettings section. It then saves the settings and sends the value
 * to the controller through Cs9010Service. When the controller is not Ready, or a write fails, the
 * value waits in a per-object queue. That queue is flushed when the view activates and again
 * whenever the connection turns Ready while the view is active. One semaphore guards the queue,
 * and an interlocked flag lets only one flush run at a time.
 */
using Solsarel.Core.Configuration;
using Solsarel.Core.Parsing;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.Industrial.Bus.Drivers;
using Solsarel.M50.Desktop.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;


namespace Solsarel.M50.Desktop.Configuration;

public class PumpSettingsVm : SettingsBaseVm
{
    private readonly ApplicationSettings? _applicationSettings;
    private readonly IStringValueParser? _stringValueParser;
    private readonly IStringFormatter _stringFormatter;
    private readonly ILogger<PumpSettingsVm>? _logger;
    public TitledTextBoxEntryVm MotorOnDelayVm { get; }
    public TitledTextBoxEntryVm MotorOffDelayVm { get; }
    public TitledTextBoxEntryVm MotorIdleOffDelayVm { get; }
    public TitledTextBoxEntryVm ValveInterlockDelayVm { get; }
    /// <summary>
    /// Latest value not yet on the controller for each object index, in milliseconds; a newer edit
    /// overwrites an older queued one.
    /// </summary>
    private readonly Dictionary<Cs9010ObjectIndex, uint> _pendingDeviceWrites = new();
    /// <summary>
    /// SemaphoreSlim rather than lock because the queue is touched from async code on the thread
    /// pool and from the flush loop.
    /// </summary>
    private readonly SemaphoreSlim _pendingWritesLock = new(1, 1);
    /// <summary>
    /// True only while UpdateVms loads values, so the change callbacks ignore those loads instead
    /// of saving and writing them again.
    /// </summary>
    private bool _blockVmUpdates;
    /// <summary>
    /// 0 or 1, swapped with Interlocked so a second flush started while one runs returns at once.
    /// </summary>
    private int _pendingFlushInProgress;

    public PumpSettingsVm(Cs9010Service m50Service,
        IStringValueParser stringValueParser,
        IStringFormatter stringFormatter,
        ApplicationSettings applicationSettings,
        ILogger<PumpSettingsVm> logger) : base(m50Service)
    {
        _applicationSettings = applicationSettings;
        _stringValueParser = stringValueParser;
        _stringFormatter = stringFormatter;
        _logger = logger;

        // The delays shown in seconds share one pattern: the text is parsed as seconds, multiplied
        // by 1000, checked and stored as milliseconds; the valve delay is entered and stored in
        // plain milliseconds.
        MotorOnDelayVm = new TitledTextBoxEntryVm
        {
            Title = "Motor On Delay (s)",
            VirtualKeyboardTag = new Gui.Avalonia.VirtualKeyboard.VirtualKeyboardTag
            {
                KeyboardType = Gui.Avalonia.VirtualKeyboard.VirtualKeyboardType.Numeric
            },
            CenterContent = true,
            ChangedCallback = OnMotorOnDelayChanged
        };
        MotorOffDelayVm = new TitledTextBoxEntryVm
        {
            Title = "Motor Off Delay (s)",
            VirtualKeyboardTag = new Gui.Avalonia.VirtualKeyboard.VirtualKeyboardTag
            {
                KeyboardType = Gui.Avalonia.VirtualKeyboard.VirtualKeyboardType.Numeric
            },
            CenterContent = true,
            ChangedCallback = OnMotorOffDelayChanged
        };
        ValveInterlockDelayVm = new TitledTextBoxEntryVm
        {
            Title = "Valve Interlock Delay (ms)",
            VirtualKeyboardTag = new Gui.Avalonia.VirtualKeyboard.VirtualKeyboardTag
            {
                KeyboardType = Gui.Avalonia.VirtualKeyboard.VirtualKeyboardType.Numeric
            },
            CenterContent = true,
            ChangedCallback = OnValveInterlockDelayChanged
        };
        MotorIdleOffDelayVm = new TitledTextBoxEntryVm
        {
            Title = "Motor Idle Off Delay (s)",
            VirtualKeyboardTag = new Gui.Avalonia.VirtualKeyboard.VirtualKeyboardTag
            {
                KeyboardType = Gui.Avalonia.VirtualKeyboard.VirtualKeyboardType.Numeric
            },
            CenterContent = true,
            ChangedCallback = OnMotorIdleOffDelayChanged
        };
    }

    /// <summary>
    /// Expects a PumpSettings section to exist already; the null-forgiving operators add no
    /// fallback.
    /// </summary>
    private PumpSettings GetSettings()
    {
        return _applicationSettings!.Get<PumpSettings>()!;
    }

    /// <summary>
    /// Blocks on the async save; a failure is only logged, so the in-memory value stays changed and
    /// callers still go on to write the controller.
    /// </summary>
    private void TrySaveSettings(string settingName)
    {
        try
        {
            _applicationSettings!.SaveSettingsAsync().GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            _logger?.LogError(e, "Failed to save pump settings after updating {SettingName}", settingName);
        }
    }
    
    /// <summary>
    /// Callbacks follow one order: validate, skip if unchanged, save, show the normalized text,
    /// then write or queue for the controller.
    /// </summary>
    private void OnValveInterlockDelayChanged(string? obj)
    {
        if (obj == null || _blockVmUpdates)
        {
            return;
        }
        
        // Factor 1 means the text is already milliseconds, so "12.6" rounds to 13 ms within
        // 0..5000.
        var valid = ParseAndVerifyDelayMs("Valve Interlock Delay", obj, 0, 5000, 1);
        if (!valid.IsValid)
        {
            return;
        }

        var settings = GetSettings();
        // Returning on an equal value means a repeat call with the same text, such as one caused
        // by writing the normalized Value back, neither saves nor writes again.
        if (settings.ValveInterlockDelay == valid.DelayMs)
        {
            return;
        }

        settings.ValveInterlockDelay = valid.DelayMs;
        TrySaveSettings(nameof(settings.ValveInterlockDelay));

        // Replaces what the user typed with the stored value, so "12.6" is shown as "13".
        ValveInterlockDelayVm.Value = settings.ValveInterlockDelay.ToString();
        QueueOrApplyDeviceWrite(Cs9010ObjectIndex.ValveInterlockDelay, valid.DelayMs,
            $"Valve Interlock Delay = {settings.ValveInterlockDelay} ms");
    }

    private void OnMotorIdleOffDelayChanged(string? obj)
    {
        if (obj == null || _blockVmUpdates)
        {
            return;
        }
        
        // Seconds up to 1200, so "90" becomes 90000 ms and "1500" is rejected with a message.
        var valid = ParseAndVerifyDelayMs("Motor Idle Off Delay", obj, 0, 1_200_000, 1000);
        if (!valid.IsValid)
        {
            return;
        }

        var settings = GetSettings();
        if (settings.MotorIdleOffDelay == valid.DelayMs)
        {
            return;
        }

        settings.MotorIdleOffDelay = valid.DelayMs;
        TrySaveSettings(nameof(settings.MotorIdleOffDelay));

        MotorIdleOffDelayVm.Value = GetSecondStringFromMs(settings.MotorIdleOffDelay);
        QueueOrApplyDeviceWrite(Cs9010ObjectIndex.MotorIdleOffDelay, valid.DelayMs,
            $"Motor Idle Off Delay = {GetSecondStringFromMs(settings.MotorIdleOffDelay)} s");
    }

    private void OnMotorOffDelayChanged(string? obj)
    {
        if (obj == null || _blockVmUpdates)
        {
            return;
        }
        
        // Both motor delays allow 0 to 10 seconds, stored as 0 to 10000 ms.
        var valid = ParseAndVerifyDelayMs("Motor Off Delay", obj, 0, 10_000, 1000);
        if (!valid.IsValid)
        {
            return;
        }

        var settings = GetSettings();
        if (settings.MotorOffDelay == valid.DelayMs)
        {
            return;
        }

        settings.MotorOffDelay = valid.DelayMs;
        TrySaveSettings(nameof(settings.MotorOffDelay));

        MotorOffDelayVm.Value = GetSecondStringFromMs(settings.MotorOffDelay);
        QueueOrApplyDeviceWrite(Cs9010ObjectIndex.MotorOffDelay, valid.DelayMs,
            $"Motor Off Delay = {GetSecondStringFromMs(settings.MotorOffDelay)} s");
    }

    private void OnMotorOnDelayChanged(string? obj)
    {
        if (obj == null || _blockVmUpdates)
        {
            return;
        }
        
        var valid = ParseAndVerifyDelayMs("Motor On Delay", obj, 0, 10_000, 1000);
        if (!valid.IsValid)
        {
            return;
        }

        var settings = GetSettings();
        if (settings.MotorOnDelay == valid.DelayMs)
        {
            return;
        }

        settings.MotorOnDelay = valid.DelayMs;
        TrySaveSettings(nameof(settings.MotorOnDelay));

        MotorOnDelayVm.Value = GetSecondStringFromMs(settings.MotorOnDelay);
        QueueOrApplyDeviceWrite(Cs9010ObjectIndex.MotorOnDelay, valid.DelayMs,
            $"Motor On Delay = {GetSecondStringFromMs(settings.MotorOnDelay)} s");
    }

    public override void BindView()
    {
        base.BindView();
        // Needed so queued writes are flushed as soon as the controller becomes Ready.
        M50Service.ConnectionStateChanged += M50ServiceOnConnectionStateChanged;
    }

    public override void UnbindView()
    {
        // Unsubscribing first stops flushes from starting for a view that is going away.
        M50Service.ConnectionStateChanged -= M50ServiceOnConnectionStateChanged;
        base.UnbindView();
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        // Loads the stored values before flushing, so the boxes show the settings even if the
        // controller writes are still pending.
        UpdateVms();
        // Not awaited; activation finishes while the queue drains in the background.
        _ = FlushPendingWritesAsync();
    }

    /// <summary>
    /// Three decimals in the current culture's format: 2500 ms gives "2.500".
    /// </summary>
    private string GetSecondStringFromMs(double ms)
    {
        return (ms * 0.001).ToString("F3");
    }
    
    private void UpdateVms()
    {
        // Set around the assignments so the change callbacks treat them as loads, not edits.
        _blockVmUpdates = true;
        var settings = GetSettings();
        MotorOnDelayVm.Value = GetSecondStringFromMs(settings.MotorOnDelay);
        MotorOffDelayVm.Value = GetSecondStringFromMs(settings.MotorOffDelay);
        MotorIdleOffDelayVm.Value = GetSecondStringFromMs(settings.MotorIdleOffDelay);
        ValveInterlockDelayVm.Value = settings.ValveInterlockDelay.ToString();
        _blockVmUpdates = false;

    }
    
    /// <summary>
    /// Returns (false, 0) on unparsable text, and also sets Message when the value is out of range.
    /// </summary>
    private (bool IsValid, uint DelayMs) ParseAndVerifyDelayMs(string title, string value, uint min, uint max, int parsedConversionToMs)
    {
        string Format(double ms)
        {
            return parsedConversionToMs == 1 ? ms.ToString() : GetSecondStringFromMs(ms);
        }
        
        var valueParseSuccess = _stringValueParser!.TryParseDouble(value, out var parsedValue);
        if (!valueParseSuccess)
        {
            return (false, 0);
        }

        // Math.Round rounds halves to even: "1.2345" seconds is 1234.5 ms and becomes 1234.
        var parsedRoundedMs = Math.Round(parsedConversionToMs * parsedValue);
        var secondOrMs = parsedConversionToMs == 1 ? "ms" : "s";
        // Limits are compared after conversion, so "-1" seconds gives -1000, which is below 0 and
        // is reported with min shown as "0.000".
        if (parsedRoundedMs > max)
        {
            Message = $"Error: {title} value {Format(parsedRoundedMs)} {secondOrMs} is greater than max {Format(max)} {secondOrMs}";
            return (false, 0);
        }

        if (parsedRoundedMs < min)
        {
            Message = $"Error: {title} value {Format(parsedRoundedMs)} {secondOrMs} is less than min {Format(min)} {secondOrMs}";
            return (false, 0);
        }
        
        // The cast cannot wrap because the value already lies between min and max.
        return (true, (uint)parsedRoundedMs);
    }

    /// <summary>
    /// A negative result from TryWriteObjectAsync counts as failure; the result is handed back so
    /// callers can decide whether to dequeue or queue.
    /// </summary>
    private async Task<int> AssignObjectValueMs(Cs9010ObjectIndex index, uint value)
    {
        var result = await M50Service.TryWriteObjectAsync(index, value);
        if (result < 0)
        {
            Message = $"Error: Failed to set object at {index} to {GetSecondStringFromMs(value)}";
        }

        return result;
    }

    private void M50ServiceOnConnectionStateChanged(object? sender, Cs9010ConnectionState state)
    {
        // Ignores every state except Ready, and ignores all of them while the view is inactive.
        if (state != Cs9010ConnectionState.Ready || !IsActive)
        {
            return;
        }

        _ = FlushPendingWritesAsync();
    }

    private void QueueOrApplyDeviceWrite(Cs9010ObjectIndex index, uint value, string displayValue)
    {
        // Fire-and-forget on the thread pool, so the text box callback never waits on the bus.
        _ = Task.Run(async () =>
        {
            if (M50Service.ConnectionState == Cs9010ConnectionState.Ready)
            {
                var result = await AssignObjectValueMs(index, value);
                if (result >= 0)
                {
                    await _pendingWritesLock.WaitAsync();
                    try
                    {
                        // A direct write that succeeds also drops any older queued value for this
                        // object, so a later flush cannot send the stale value back.
                        _pendingDeviceWrites.Remove(index);
                    }
                    finally
                    {
                        _pendingWritesLock.Release();
                    }

                    Message = $"Applied to controller: {displayValue}";
                    return;
                }
            }

            await _pendingWritesLock.WaitAsync();
            try
            {
                // Reached when the controller is not Ready or the direct write failed; the indexer
                // overwrites, so only the newest value per object is kept.
                _pendingDeviceWrites[index] = value;
            }
            finally
            {
                _pendingWritesLock.Release();
            }

            Message = $"Saved locally. Pending controller update for {displayValue}.";
        });
    }

    /// <summary>
    /// Returns at once unless the view is active, the controller is Ready and no other flush is
    /// running.
    /// </summary>
    private async Task FlushPendingWritesAsync()
    {
        if (!IsActive)
        {
            return;
        }

        if (M50Service.ConnectionState != Cs9010ConnectionState.Ready)
        {
            return;
        }

        if (Interlocked.Exchange(ref _pendingFlushInProgress, 1) == 1)
        {
            return;
        }

        try
        {
            // Repeats until a pass leaves the queue empty, so values queued during a pass are
            // written in the next one.
            while (true)
            {
                await _pendingWritesLock.WaitAsync();
                List<KeyValuePair<Cs9010ObjectIndex, uint>> batch;
                try
                {
                    if (_pendingDeviceWrites.Count == 0)
                    {
                        break;
                    }
                    // Copies the queue and releases the semaphore before any bus write, so edits
                    // can still queue while a write is awaited.
                    batch = new List<KeyValuePair<Cs9010ObjectIndex, uint>>(_pendingDeviceWrites);
                }
                finally
                {
                    _pendingWritesLock.Release();
                }

                var writeFailed = false;
                foreach (var (index, value) in batch)
                {
                    var result = await AssignObjectValueMs(index, value);
                    if (result < 0)
                    {
                        writeFailed = true;
                        // Stops at the first failure; the remaining entries stay queued for the
                        // next Ready event or activation.
                        break;
                    }

                    await _pendingWritesLock.WaitAsync();
                    try
                    {
                        // Removes the entry only if it still holds the value just written; a newer
                        // edit queued during the write stays for the next pass.
                        if (_pendingDeviceWrites.TryGetValue(index, out var latestValue) && latestValue == value)
                        {
                            _pendingDeviceWrites.Remove(index);
                        }
                    }
                    finally
                    {
                        _pendingWritesLock.Release();
                    }
                }

                if (writeFailed)
                {
                    break;
                }

                await _pendingWritesLock.WaitAsync();
                try
                {
                    // An empty queue ends the loop with a confirmation; otherwise another pass
                    // starts.
                    if (_pendingDeviceWrites.Count == 0)
                    {
                        Message = "All pending pump settings applied to controller.";
                        break;
                    }
                }
                finally
                {
                    _pendingWritesLock.Release();
                }
            }
        }
        finally
        {
            // Cleared in finally so an exception or an early break cannot leave later flushes
            // blocked.
            Interlocked.Exchange(ref _pendingFlushInProgress, 0);
        }
    }
}
