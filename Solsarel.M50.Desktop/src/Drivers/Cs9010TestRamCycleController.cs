/*
 * Runs a timed ram load-cycling test through Cs9010Service. StartCycleTest enables the motor, the
 * link and the ram test bit, starts polling, extends the ram and starts a 100 ms timer. Each tick
 * switches CycleState from Loading to Dwelling after OnSeconds, then back to Loading after
 * PeriodSeconds, counting cycles. After MaxCycles it calls StopCycleTest, which disables
 * everything in reverse order. CycleUpdated is raised on start, stop and every tick.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Solsarel.M50.Desktop.Models;

namespace Solsarel.M50.Desktop.Drivers;

public class Cs9010TestRamCycleController
{
    private readonly Cs9010Service _cs9010Service;

    private Timer? _testTimer;
    private readonly Lock _testTimerLock = new();
    private DateTime _cycleStartTime;

    public int CycleCount { get; set; } = 0;

    public int OnSeconds { get; set; } = 10;

    public int PeriodSeconds { get; set; } = 100;

    public int MaxCycles { get; set; } = 20;

    public Cs9010TestRamCycleState CycleState { get; private set; } = Cs9010TestRamCycleState.Idle;

    public bool TestRunning { get; private set; } = false;

    public event EventHandler? CycleUpdated;

    /// <summary>
    /// Fraction of each period the ram is extended: 10 / 100 gives 0.1.
    /// </summary>
    public double DutyCycle => (double) OnSeconds / PeriodSeconds;

    /// <summary>
    /// Whole seconds since the current cycle began, reset on each re-extend, or 0 when no test is
    /// running.
    /// </summary>
    public int CycleTimeSeconds => TestRunning ? (int) Math.Round((DateTime.Now - _cycleStartTime).TotalSeconds) : 0;

    public Cs9010TestRamCycleController(Cs9010Service cs9010Service)
    {
        _cs9010Service = cs9010Service;
    }

    /// <summary>
    /// Each enable returns 0 on success. Any other value makes this return false before polling or
    /// the timer starts.
    /// </summary>
    public async Task<bool> StartCycleTest()
    {
        // Enable motor first
        int state = await _cs9010Service.TrySetMotorState(true);

        if (state != 0)
            return false;

        // Enable IP Link
        state = await _cs9010Service.TryWriteEnable(true);

        if (state != 0)
            return false;

        // Enable ram test bit
        state = await _cs9010Service.TryWriteRamTestEnable(true);

        if (state != 0)
            return false;

        // Start automatic polling
        _cs9010Service.StartAutoPoll();

        // Extend ram
        await _cs9010Service.TryWriteRamTestExtendRetract(extend: true, retract: false);
        CycleState = Cs9010TestRamCycleState.Loading;
        CycleCount = 0;

        // Start timer
        StartTimer();

        TestRunning = true;
        CycleUpdated?.Invoke(this, EventArgs.Empty);

        return true;
    }

    public async Task StopCycleTest()
    {
        // Stopping the timer first keeps further ticks from re-extending the ram during shutdown.
        StopTimer();

        // Stop ram
        await _cs9010Service.TryWriteRamTestExtendRetract(extend: false, retract: false);

        // Disable ram test bit
        await _cs9010Service.TryWriteRamTestEnable(false);

        // Disable IP Link
        await _cs9010Service.TryWriteEnable(false);

        // Disable motor
        await _cs9010Service.TrySetMotorState(false);

        // Stop polling
        _cs9010Service.StopAutoPoll();

        CycleState = Cs9010TestRamCycleState.Idle;
        TestRunning = false;
        CycleUpdated?.Invoke(this, EventArgs.Empty);
    }

    private void StartTimer()
    {
        lock (_testTimerLock)
        {
            _cycleStartTime = DateTime.Now;
            _testTimer = new Timer(TestTimer_Update, null, TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(100));
        }
    }

    /// <summary>
    /// Timing uses one start time, so PeriodSeconds includes the OnSeconds spent extending.
    /// </summary>
    private async void TestTimer_Update(object? state)
    {
        TimeSpan timeElapsed = DateTime.Now - _cycleStartTime;

        // Stop extending after ON seconds
        if (CycleState == Cs9010TestRamCycleState.Loading && timeElapsed.TotalSeconds > OnSeconds)
        {
            // Stop ram
            await _cs9010Service.TryWriteRamTestExtendRetract(extend: false, retract: false);
            CycleState = Cs9010TestRamCycleState.Dwelling;
        }

        // Restart extending after PERIOD exceeded, up to no. cycles
        else if (CycleState == Cs9010TestRamCycleState.Dwelling && timeElapsed.TotalSeconds > PeriodSeconds)
        {
            // The count rises only when a full period ends. With MaxCycles 20, the twentieth
            // completed period stops the test.
            CycleCount++;

            if (CycleCount < MaxCycles)
            {
                // Resets the timing base so the next OnSeconds and PeriodSeconds are measured from
                // this re-extend.
                _cycleStartTime = DateTime.Now;

                // Extend ram
                await _cs9010Service.TryWriteRamTestExtendRetract(extend: true, retract: false);
                CycleState = Cs9010TestRamCycleState.Loading;
            }
            else
            {
                await StopCycleTest();
            }
        }

        // Raised every 100 ms so listeners can refresh CycleTimeSeconds, even when the state has
        // not changed.
        CycleUpdated?.Invoke(this, EventArgs.Empty);
    }

    private void StopTimer()
    {
        lock (_testTimerLock)
        {
            _testTimer?.Dispose();
            _testTimer = null;
        }
    }
}
