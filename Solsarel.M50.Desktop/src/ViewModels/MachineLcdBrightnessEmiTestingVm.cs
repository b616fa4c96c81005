/*
 * Runs a timed LCD backlight sweep driven by six numeric entries, which are read once when Start
 * is pressed. Start creates a cancellation source whose presence marks the sweep as running; that
 * presence decides whether Start or Stop is enabled. Stop and page deactivation both cancel the
 * source. However the loop ends, the finally block restores the original brightness and removes
 * the source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Parsing;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.Gui.Avalonia.VirtualKeyboard;

namespace Solsarel.M50.Desktop.ViewModels;

/// <summary>
/// EMI test that sweeps the LCD backlight: each cycle sets the start brightness, waits the settle
/// time, then steps to the end brightness, dwelling at each step. The brightness found at start is
/// put back when the sweep ends or is stopped.
/// </summary>
public partial class MachineLcdBrightnessEmiTestingVm : ViewModelBase
{
    private readonly LinuxLcdBrightnessController _brightnessController;
    private readonly IStringValueParser _stringValueParser;
    /// <summary>
    /// Non-null only while a sweep runs; CanStart and CanStop both depend on it.
    /// </summary>
    private CancellationTokenSource? _sweepCancellation;

    public MachineLcdBrightnessEmiTestingVm(LinuxLcdBrightnessController brightnessController,
        IStringValueParser stringValueParser)
    {
        _brightnessController = brightnessController;
        _stringValueParser = stringValueParser;

        StartBrightness = CreateEntry("Start Brightness (%)", "10");
        EndBrightness = CreateEntry("End Brightness (%)", "100");
        StepSize = CreateEntry("Step Size (%)", "10");
        DwellTime = CreateEntry("Dwell Time (s)", "1");
        CycleCount = CreateEntry("Cycles to Run", "1");
        SettleTime = CreateEntry("Settle Time (s)", "1");
    }

    public TitledTextBoxEntryVm StartBrightness { get; }
    public TitledTextBoxEntryVm EndBrightness { get; }
    public TitledTextBoxEntryVm StepSize { get; }
    public TitledTextBoxEntryVm DwellTime { get; }
    public TitledTextBoxEntryVm CycleCount { get; }
    public TitledTextBoxEntryVm SettleTime { get; }

    private static TitledTextBoxEntryVm CreateEntry(string title, string value) => new()
    {
        Title = title,
        Value = value,
        VirtualKeyboardTag = new VirtualKeyboardTag
        {
            KeyboardType = VirtualKeyboardType.Numeric
        },
        CenterContent = true,
        IsReadOnly = false
    };

    /// <summary>
    /// Text that does not parse gives the fallback, and each caller passes the entry's initial
    /// value as its fallback.
    /// </summary>
    private int ReadEntry(TitledTextBoxEntryVm entry, int fallback) =>
        _stringValueParser.TryParseInt(entry.Value, out var value) ? value : fallback;

    private bool CanStart() => _sweepCancellation == null;

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task Start()
    {
        var start = ReadEntry(StartBrightness, 10);
        var end = ReadEntry(EndBrightness, 100);
        // The step is made positive and at least 1, so the loop always moves toward the end, and
        // direction supplies the sign; for example "-5" gives 5 and "0" gives 1.
        var step = Math.Max(1, Math.Abs(ReadEntry(StepSize, 10)));
        var dwell = TimeSpan.FromSeconds(ReadEntry(DwellTime, 1));
        var settle = TimeSpan.FromSeconds(ReadEntry(SettleTime, 1));
        var cycles = ReadEntry(CycleCount, 1);
        // Example: start 100 and end 10 give direction -1, so the sweep steps downward.
        var direction = end >= start ? 1 : -1;

        // Read before any change so the finally block can put it back.
        var original = _brightnessController.GetCurrentBrightness();
        _sweepCancellation = new CancellationTokenSource();
        var token = _sweepCancellation.Token;
        // With the source now set, Start becomes disabled and Stop enabled.
        UpdateCommandEnables();
        try
        {
            // A cycle count of zero or less runs no cycle, but the finally block still restores
            // the original brightness.
            for (var cycle = 0; cycle < cycles; cycle++)
            {
                // Each cycle begins at the start brightness and waits the settle time; the stepped
                // loop then sets start again as its first step.
                _brightnessController.SetBrightness(start);
                await Task.Delay(settle, token);
                // The loop runs until brightness passes end. Start 10, end 100, step 30 sets 10,
                // 40, 70, 100. With step 40 it sets 10, 50, 90, then stops because -30 is below
                // zero.
                for (var brightness = start; direction * (end - brightness) >= 0; brightness += direction * step)
                {
                    _brightnessController.SetBrightness(brightness);
                    await Task.Delay(dwell, token);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Stopped by the user or by leaving the page.
        }
        finally
        {
            // Runs after completion, cancellation or any other exception. The source is nulled
            // before the refresh, so Start is enabled again.
            _brightnessController.SetBrightness(original);
            _sweepCancellation.Dispose();
            _sweepCancellation = null;
            UpdateCommandEnables();
        }
    }

    private bool CanStop() => _sweepCancellation != null;

    [RelayCommand(CanExecute = nameof(CanStop))]
    private void Stop() => _sweepCancellation?.Cancel();

    private void UpdateCommandEnables()
    {
        StartCommand.NotifyCanExecuteChanged();
        StopCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Cancel only requests the stop; the running Start call restores the brightness in its finally
    /// block once Task.Delay throws.
    /// </summary>
    public override async Task OnDeactivatedAsync()
    {
        // Leaving the page always stops the sweep, as the ram test does.
        _sweepCancellation?.Cancel();
        await base.OnDeactivatedAsync();
    }
}
