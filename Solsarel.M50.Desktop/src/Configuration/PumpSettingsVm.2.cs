/*
 * Edits four pump delay settings from text entries, checks them and keeps them in application
 * settings as milliseconds. Each change callback parses the text, checks its range, saves the
 * settings, reformats the entry and queues a controller write keyed by object index. Only one
 * flush sends the queued writes at a time. A flush runs when a value is queued while connected,
 * when the view is activated, and when the connection becomes Connected while the view is active.
 * A value stays queued until its write succeeds, so changes made while disconnected reach the
 * controller later.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Solsarel.Core.Configuration;
using Solsarel.Core.Parsing;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.M50.Desktop.Configuration;
using Solsarel.M50.Desktop.ViewModels;
using Solsarel.Industrial.Bus.Drivers;
using Microsoft.Extensions.Logging;
using Solsarel.Gui.Avalonia.VirtualKeyboard;

namespace Solsarel.M50.Desktop.Configuration;

public class PumpSettingsVm : SettingsBaseVm
{
    private readonly ApplicationSettings _applicationSettings;
    private readonly IStringValueParser _stringValueParser;
    private readonly IStringFormatter _stringFormatter;
    private readonly ILogger<PumpSettingsVm> _logger;
    /// <summary>
    /// Set while UpdateVms writes the entry values, so any change callbacks raised by those writes
    /// return before parsing or saving.
    /// </summary>
    private bool _blockVmUpdates;
    /// <summary>
    /// Holds 0 or 1 and is swapped atomically, so only one FlushPendingWritesAsync runs its loop at
    /// a time.
    /// </summary>
    private int _pendingFlushInProgress;
    /// <summary>
    /// Latest unsent value per controller object, in milliseconds; queuing the same index again
    /// replaces the older value instead of adding a second write.
    /// </summary>
    private readonly Dictionary<Cs9010ObjectIndex, uint> _pendingDeviceWrites = new();
    /// <summary>
    /// Used as an async mutex around every access to the pending dictionary; it is released before
    /// each device write, so callbacks can queue values during the await.
    /// </summary>
    private readonly SemaphoreSlim _pendingWritesLock = new(1, 1);

    public TitledTextBoxEntryVm MotorOnDelayVm { get; }
    public TitledTextBoxEntryVm MotorOffDelayVm { get; }
    public TitledTextBoxEntryVm MotorIdleOffDelayVm { get; }
    public TitledTextBoxEntryVm ValveInterlockDelayVm { get; }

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
        // Each entry uses the numerical keyboard and its own callback; the seconds entries are
        // scaled to milliseconds by 1000, while the valve entry is taken as milliseconds directly.
        MotorOnDelayVm = new TitledTextBoxEntryVm()
        {
            Title = "Motor On Delay (s)",
            VirtualKeyboardTag = new VirtualKeyboardTag()
                { KeyboardType = VirtualKeyboardType.Numerical },
            CenterContent = true,
            ChangedCallback = OnMotorOnDelayChanged
        };

        MotorOffDelayVm = new TitledTextBoxEntryVm()
        {
            Title = "Motor Off Delay (s)",
            VirtualKeyboardTag = new VirtualKeyboardTag()
                { KeyboardType = VirtualKeyboardType.Numerical },
            CenterContent = true,
            ChangedCallback = OnMotorOffDelayChanged
        };

        ValveInterlockDelayVm = new TitledTextBoxEntryVm()
        {
            Title = "Valve Interlock Delay (ms)",
            VirtualKeyboardTag = new VirtualKeyboardTag()
                { KeyboardType = VirtualKeyboardType.Numerical },
            CenterContent = true,
            ChangedCallback = OnValveInterlockDelayChanged
        };

        MotorIdleOffDelayVm = new TitledTextBoxEntryVm()
        {
            Title = "Motor Idle Off Delay (s)",
            VirtualKeyboardTag = new VirtualKeyboardTag()
                { KeyboardType = VirtualKeyboardType.Numerical },
            CenterContent = true,
            ChangedCallback = OnMotorIdleOffDelayChanged
        };
    }

    private PumpSettings GetSettings() => _applicationSettings.Get<PumpSettings>();
    /// <summary>
    /// A failed save is logged and not rethrown, so the controller write that follows still gets
    /// queued.
    /// </summary>
    private void TrySaveSettings(string settingName)
    {
        try
        {
            _applicationSettings.SaveSettings();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save pump settings after updating {SettingName}", settingName);
        }
    }

    /// <summary>
    /// Valve interlock input is in milliseconds with factor 1 and a range of 0 to 5000; for example
    /// "250" becomes 250, which is saved, shown as "250" and queued.
    /// </summary>
    private void OnValveInterlockDelayChanged(string? obj)
    {
        if(obj is null)
            return;
        if(_blockVmUpdates)
            return;
        var res = ParseAndVerifyDelayMs("Valve Interlock Delay", obj, 0, 5000, 1);
        if(!res.Item1)
            return;
        var settings = GetSettings();
        // Unchanged values stop here, which also ends a re-entry caused by the Value assignment
        // below writing back the same number.
        if(settings.ValveInterlockDelay == res.Item2)
            return;
        settings.ValveInterlockDelay = res.Item2;
        TrySaveSettings(nameof(PumpSettings.ValveInterlockDelay));
        // Writes back the normalized text; for example an input of "250.0" is shown as "250".
        ValveInterlockDelayVm.Value = settings.ValveInterlockDelay.ToString();
        QueueOrApplyDeviceWrite(Cs9010ObjectIndex.ValveInterlockDelay, res.Item2, $"Valve Interlock Delay = {settings.ValveInterlockDelay} ms");
    }

    private void OnMotorIdleOffDelayChanged(string? obj)
    {
        if(obj is null)
            return;
        if(_blockVmUpdates)
            return;
        // Entered in seconds: "90" becomes 90000 ms, and up to 1_200_000 ms (1200 s) is allowed.
        var res = ParseAndVerifyDelayMs("Motor Idle Off Delay", obj, 0, 1_200_000, 1000);
        if(!res.Item1)
            return;
        var settings = GetSettings();
        if(settings.MotorIdleOffDelay == res.Item2)
            return;
        settings.MotorIdleOffDelay = res.Item2;
        TrySaveSettings(nameof(PumpSettings.MotorIdleOffDelay));
        MotorIdleOffDelayVm.Value = GetSecondStringFromMs(settings.MotorIdleOffDelay);
        QueueOrApplyDeviceWrite(Cs9010ObjectIndex.MotorIdleOffDelay, res.Item2, $"Motor Idle Off Delay = {GetSecondStringFromMs(settings.MotorIdleOffDelay)} s");
    }

    private void OnMotorOffDelayChanged(string? obj)
    {
        if(obj is null)
            return;
        if(_blockVmUpdates)
            return;
        // Seconds input limited to 0 to 10 s; "12" becomes 12000 and is rejected with a max error
        // message.
        var res = ParseAndVerifyDelayMs("Motor Off Delay", obj, 0, 10000, 1000);
        if(!res.Item1)
            return;
        var settings = GetSettings();
        if(settings.MotorOffDelay == res.Item2)
            return;
        settings.MotorOffDelay = res.Item2;
        TrySaveSettings(nameof(PumpSettings.MotorOffDelay));
        MotorOffDelayVm.Value = GetSecondStringFromMs(settings.MotorOffDelay);
        QueueOrApplyDeviceWrite(Cs9010ObjectIndex.MotorOffdelay, res.Item2, $"Motor Off Delay = {GetSecondStringFromMs(settings.MotorOffDelay)} s");
    }

    private void OnMotorOnDelayChanged(string? obj)
    {
        if(obj is null)
            return;
        if(_blockVmUpdates)
            return;
        // Same seconds range as the off delay; "2.5" becomes 2500 ms and is shown as "2.500".
        var res = ParseAndVerifyDelayMs("Motor On Delay", obj, 0, 10000, 1000);
        if(!res.Item1)
            return;
        var settings = GetSettings();
        if(settings.MotorOnDelay == res.Item2)
            return;
        settings.MotorOnDelay = res.Item2;
        TrySaveSettings(nameof(PumpSettings.MotorOnDelay));
        MotorOnDelayVm.Value = GetSecondStringFromMs(settings.MotorOnDelay);
        QueueOrApplyDeviceWrite(Cs9010ObjectIndex.MotorOnDelay, res.Item2, $"Motor On Delay = {GetSecondStringFromMs(settings.MotorOnDelay)} s");
    }

    public override void BindView()
    {
        base.BindView();
        // Subscribed only while the view is bound, so a reconnect can push writes that were queued
        // while disconnected.
        M50Service.ConnectionStateChanged += M50ServiceOnConnectionStateChanged;
    }

    public override void UnbindView()
    {
        M50Service.ConnectionStateChanged -= M50ServiceOnConnectionStateChanged;
        base.UnbindView();
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        UpdateVms();
        // The flush is started without awaiting it, so activation does not wait for controller
        // writes.
        FlushPendingWritesAsync();
    }

    /// <summary>
    /// Shows milliseconds as seconds with three decimals; for example 2500 gives "2.500".
    /// </summary>
    private string GetSecondStringFromMs(uint ms) => (ms * 0.001).ToString("F3");

    private void UpdateVms()
    {
        // Suppresses the change callbacks while the values loaded from settings are pushed into
        // the entries.
        _blockVmUpdates = true;
        var settings = GetSettings();
        MotorOnDelayVm.Value = GetSecondStringFromMs(settings.MotorOnDelay);
        MotorOffDelayVm.Value = GetSecondStringFromMs(settings.MotorOffDelay);
        MotorIdleOffDelayVm.Value = GetSecondStringFromMs(settings.MotorIdleOffDelay);
        ValveInterlockDelayVm.Value = settings.ValveInterlockDelay.ToString();
        _blockVmUpdates = false;
    }

    /// <summary>
    /// Returns (accepted, value in ms). The parsed number is multiplied by parsedConversionToMs (1
    /// for ms input, 1000 for seconds) and rounded before the min/max check, so both limits are in
    /// ms. Text that fails to parse is rejected without setting a message.
    /// </summary>
    private (bool, uint) ParseAndVerifyDelayMs(string title, string value, uint min, uint max, int parsedConversionToMs)
    {
        string Format(double ms)
        {
            // Error messages show the value in the unit the user typed: raw ms for factor 1,
            // otherwise seconds with three decimals.
            if(parsedConversionToMs == 1)
                return ms.ToString();
            return (ms * 0.001).ToString("F3");
        }
        
        if (!_stringValueParser.TryParseDouble(value, out var parsed))
            return (false, 0);
        var toMs = Math.Round(parsedConversionToMs * parsed);
        var unit = parsedConversionToMs == 1 ? "ms" : "s";
        if (toMs > max)
        {
            Message = $"Error: {title} value {Format(toMs)} {unit} is greater than max {Format(max)} {unit}";
            return (false, 0);
        }

        // Negative input fails here; for example "-1" in seconds gives -1000. The cast to uint
        // below therefore only sees values within range.
        if (toMs < min)
        {
            Message = $"Error: {title} value {Format(toMs)} {unit} is less than min {Format(min)} {unit}";
            return (false, 0);
        }

        return (true, (uint)toMs);
    }

    /// <summary>
    /// Returns the service's write result; a negative value means failure, and the flush stops on
    /// it.
    /// </summary>
    private async Task<int> AssignObjectValueMs(Cs9010ObjectIndex index, uint value)
    {
        var res = await M50Service.TryWriteObjectAsync(index, value);
        if (res < 0)
            Message = $"Error: Failed to set object at {index} to {GetSecondStringFromMs(value)}";
        return res;
    }

    private void M50ServiceOnConnectionStateChanged(object? sender, Cs9010ConnectionState state)
    {
        // Only a change to Connected on an active view starts a flush; the returned task is
        // discarded.
        if (state != Cs9010ConnectionState.Connected)
            return;
        if (!IsActive)
            return;
        _ = FlushPendingWritesAsync();
    }

    private void QueueOrApplyDeviceWrite(Cs9010ObjectIndex index, uint value, string displayValue)
    {
        // Runs on the thread pool so the UI callback returns at once; Message is set from this
        // background task.
        _ = Task.Run(async () =>
        {
            await _pendingWritesLock.WaitAsync();
            try
            {
                _pendingDeviceWrites[index] = value;
            }
            finally
            {
                _pendingWritesLock.Release();
            }

            // The value is always queued and sent through the flush, so writes stay in order.
            // If the write fails or the controller is disconnected, the value stays queued.
            if (M50Service.ConnectionState == Cs9010ConnectionState.Connected)
            {
                await FlushPendingWritesAsync();
                bool stillPending;
                await _pendingWritesLock.WaitAsync();
                try
                {
                    // The value is still pending when a flush has not removed this exact value:
                    // either the write failed, or another flush was already running and this
                    // call's flush returned without sending.
                    stillPending = _pendingDeviceWrites.TryGetValue(index, out var queued) && queued == value;
                }
                finally
                {
                    _pendingWritesLock.Release();
                }

                if (!stillPending)
                {
                    Message = $"Applied to controller: {displayValue}";
                    return;
                }
            }

            // Reached when the controller is disconnected, or when the value is still queued after
            // the flush attempt.
            Message = $"Saved locally. Pending controller update for {displayValue}.";
        });
    }

    private async Task FlushPendingWritesAsync()
    {
        // Each guard returns without touching the queue: an inactive view, a disconnected
        // controller, or a flush already in progress.
        if (!IsActive)
            return;
        if (M50Service.ConnectionState != Cs9010ConnectionState.Connected)
            return;
        if (Interlocked.Exchange(ref _pendingFlushInProgress, 1) == 1)
            return;

        try
        {
            while (true)
            {
                await _pendingWritesLock.WaitAsync();
                List<KeyValuePair<Cs9010ObjectIndex, uint>> writes;
                try
                {
                    if (_pendingDeviceWrites.Count == 0)
                        return;
                    // Copies the queue under the lock so the device writes below run without
                    // holding it.
                    writes = new List<KeyValuePair<Cs9010ObjectIndex, uint>>(_pendingDeviceWrites);
                }
                finally
                {
                    _pendingWritesLock.Release();
                }

                var writeFailed = false;
                foreach (var (index, value) in writes)
                {
                    // Stops at the first failure; that entry and all later ones in the snapshot
                    // stay queued for the next flush.
                    var writeResult = await AssignObjectValueMs(index, value);
                    if (writeResult < 0)
                    {
                        writeFailed = true;
                        break;
                    }

                    await _pendingWritesLock.WaitAsync();
                    try
                    {
                        // Removes the entry only if it still holds the value just written; a newer
                        // value queued during the write stays for the next pass.
                        if (_pendingDeviceWrites.TryGetValue(index, out var queuedValue) && queuedValue == value)
                            _pendingDeviceWrites.Remove(index);
                    }
                    finally
                    {
                        _pendingWritesLock.Release();
                    }
                }

                if (writeFailed)
                    return;

                // Entries queued during this pass make the loop run again; the loop ends once the
                // queue is empty after a pass.
                await _pendingWritesLock.WaitAsync();
                try
                {
                    if (_pendingDeviceWrites.Count == 0)
                    {
                        Message = "All pending pump settings applied to controller.";
                        return;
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
            // Clears the flag on every exit path, including failures and exceptions, so later
            // flushes can start.
            Interlocked.Exchange(ref _pendingFlushInProgress, 0);
        }
    }
}
