/*
 * Connects a Cs9010TestRamCycleController to a page of titled text entries. The editable entries
 * for period, on time and cycles to run parse their text as integers and write them into the
 * controller. The read-only entries show duty cycle, count, state and timer. The controller's
 * CycleUpdated event and the period and on-time edits all lead to CycleControllerOnCycleUpdated,
 * which queues a refresh on the UI thread and then re-checks whether start and stop are enabled.
 * Activation loads the editable entries from the controller and refreshes once; deactivation
 * awaits stopping the test before the base deactivation runs.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Parsing;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.Gui.Avalonia.VirtualKeyboard;
using Solsarel.Industrial.Bus.Drivers;

namespace Solsarel.M50.Desktop.ViewModels;

public partial class MachineRamEmiTestingVm : ViewModelBase
{
    private readonly Cs9010TestRamCycleController _cycleController;
    private readonly IStringValueParser _stringValueParser;

    public MachineRamEmiTestingVm(Cs9010TestRamCycleController cycleController,
        IStringValueParser stringValueParser)
    {
        _cycleController = cycleController;
        _stringValueParser = stringValueParser;

        // Editable entries pass their new text to a ChangedCallback; read-only entries have none
        // and are only written by the refresh.
        PeriodSecondsVm = new TitledTextBoxEntryVm
        {
            Title = "Cycle Period (s)",
            VirtualKeyboardTag = new VirtualKeyboardTag
            {
                KeyboardType = VirtualKeyboardType.Numeric
            },
            CenterContent = true,
            IsReadOnly = false,
            ChangedCallback = OnPeriodSecondsChanged
        };

        OnTimeSecondsVm = new TitledTextBoxEntryVm
        {
            Title = "Cycle On Time (s)",
            VirtualKeyboardTag = new VirtualKeyboardTag
            {
                KeyboardType = VirtualKeyboardType.Numeric
            },
            CenterContent = true,
            IsReadOnly = false,
            ChangedCallback = OnCycleOnTimeSecondsChanged
        };

        DutyCycleVm = new TitledTextBoxEntryVm
        {
            Title = "Duty Cycle",
            VirtualKeyboardTag = new VirtualKeyboardTag
            {
                KeyboardType = VirtualKeyboardType.Numeric
            },
            CenterContent = true,
            IsReadOnly = true
        };

        CycleCountVm = new TitledTextBoxEntryVm
        {
            Title = "Cycles Completed",
            VirtualKeyboardTag = new VirtualKeyboardTag
            {
                KeyboardType = VirtualKeyboardType.Numeric
            },
            CenterContent = true,
            IsReadOnly = true
        };

        CycleStateVm = new TitledTextBoxEntryVm
        {
            Title = "Cycle State",
            VirtualKeyboardTag = new VirtualKeyboardTag
            {
                KeyboardType = VirtualKeyboardType.Numeric
            },
            CenterContent = true,
            IsReadOnly = true
        };

        MaxCycleCountVm = new TitledTextBoxEntryVm
        {
            Title = "Cycles to Run",
            VirtualKeyboardTag = new VirtualKeyboardTag
            {
                KeyboardType = VirtualKeyboardType.Numeric
            },
            CenterContent = true,
            IsReadOnly = false,
            ChangedCallback = OnMaxCyclesChanged
        };

        CycleTimerVm = new TitledTextBoxEntryVm
        {
            Title = "Cycle Timer (s)",
            VirtualKeyboardTag = new VirtualKeyboardTag
            {
                KeyboardType = VirtualKeyboardType.Numeric
            },
            CenterContent = true,
            IsReadOnly = true
        };
    }

    public TitledTextBoxEntryVm DutyCycleVm { get; }
    public TitledTextBoxEntryVm PeriodSecondsVm { get; }
    public TitledTextBoxEntryVm OnTimeSecondsVm { get; }
    public TitledTextBoxEntryVm CycleCountVm { get; }
    public TitledTextBoxEntryVm MaxCycleCountVm { get; }
    public TitledTextBoxEntryVm CycleStateVm { get; }
    public TitledTextBoxEntryVm CycleTimerVm { get; }

    #region Page Methods

    /// <summary>
    /// The subscription is made after base.BindView and removed before base.UnbindView, so the
    /// handler is attached only while the view is bound.
    /// </summary>
    public override void BindView()
    {
        base.BindView();
        _cycleController.CycleUpdated += CycleControllerOnCycleUpdated;
    }

    public override void UnbindView()
    {
        _cycleController.CycleUpdated -= CycleControllerOnCycleUpdated;
        base.UnbindView();
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();

        // Editable entries are loaded from the controller's current settings using default
        // ToString formatting.
        PeriodSecondsVm.Value = _cycleController.PeriodSeconds.ToString();
        OnTimeSecondsVm.Value = _cycleController.OnSeconds.ToString();
        MaxCycleCountVm.Value = _cycleController.MaxCycles.ToString();

        // Called directly so the read-only entries are filled at once instead of waiting for the
        // controller's next event.
        CycleControllerOnCycleUpdated(this, EventArgs.Empty);
    }

    public override async Task OnDeactivatedAsync()
    {
        // Awaited first so that leaving the page never leaves a cycle test running.
        await _cycleController.StopCycleTest();
        await base.OnDeactivatedAsync();
    }

    #endregion

    private void CycleControllerOnCycleUpdated(object sender, EventArgs e)
    {
        // Posting queues the update on the Avalonia UI thread, so the handler can be called from
        // any thread.
        Dispatcher.UIThread.Post(() =>
        {
            // DutyCycle is read as a fraction: 0.256 becomes 25.6, rounds to 26 and shows as
            // "26%".
            DutyCycleVm.Value = $"{Math.Round(_cycleController.DutyCycle * 100.0, 0).ToString(CultureInfo.CurrentCulture)}%";
            CycleCountVm.Value = _cycleController.CycleCount.ToString();

            // Shows elapsed time against the period, for example "12 / 60".
            CycleTimerVm.Value = $"{_cycleController.CycleTimeSeconds} / {_cycleController.PeriodSeconds}";
            // A state outside the three listed throws inside the posted delegate, that is, on the
            // UI thread.
            CycleStateVm.Value = _cycleController.CycleState switch
            {
                Cs9010TestRamCycleState.Idle => "Idle",
                Cs9010TestRamCycleState.Loading => "Loading",
                Cs9010TestRamCycleState.Dwelling => "Dwelling",
                _ => throw new ArgumentOutOfRangeException()
            };

            // Redone after every refresh because TestRunning can change when the controller raises
            // an event, not only from the buttons.
            UpdateCommandEnables();
        });
    }

    private void UpdateCommandEnables()
    {
        StartRamTestCommand.NotifyCanExecuteChanged();
        StopRamTestCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The generated StartRamTestCommand is enabled only while CanStartRamTest is true; the
    /// property pattern is also false when the controller is null.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartRamTest))]
    private async Task StartRamTest()
    {
        // Enables are rechecked after the await so the buttons match the new TestRunning state.
        await _cycleController.StartCycleTest();
        UpdateCommandEnables();
    }

    private bool CanStartRamTest() => _cycleController is { TestRunning: false };

    [RelayCommand(CanExecute = nameof(CanStopRamTest))]
    private async Task StopRamTest()
    {
        await _cycleController.StopCycleTest();
        UpdateCommandEnables();
    }

    private bool CanStopRamTest() => _cycleController is { TestRunning: true };

    #region Entry Methods

    private void OnPeriodSecondsChanged(string obj)
    {
        // Text that does not parse is ignored and the controller keeps its last value; any parsed
        // integer, including zero or a negative one, is passed on unchecked.
        if (!_stringValueParser.TryParseInt(obj, out var val)) return;
        _cycleController.PeriodSeconds = val;

        // Refreshes so that the timer text and duty cycle show the new period.
        CycleControllerOnCycleUpdated(this, EventArgs.Empty);
    }

    private void OnCycleOnTimeSecondsChanged(string obj)
    {
        if (!_stringValueParser.TryParseInt(obj, out var val)) return;
        // On time is capped at the period: with a period of 10, an entry of 15 stores 10, while
        // the entry still shows 15. Lowering the period later does not cap it again.
        _cycleController.OnSeconds = val > _cycleController.PeriodSeconds
            ? _cycleController.PeriodSeconds
            : val;

        CycleControllerOnCycleUpdated(this, EventArgs.Empty);
    }

    private void OnMaxCyclesChanged(string obj)
    {
        if (!_stringValueParser.TryParseInt(obj, out var val)) return;
        // No refresh follows, because none of the read-only entries shows this value.
        _cycleController.MaxCycles = val;
    }

    #endregion
}
