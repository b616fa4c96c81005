/*
 * Runs a timed load-and-dwell ram cycle test through the service. Starting enables the motor,
 * write and ram test in that order, then starts auto-polling, extends the ram and starts a 100 ms
 * timer. Each tick checks the time since the current cycle began: it retracts after OnSeconds,
 * then either starts the next cycle or stops after MaxCycles. Stopping retracts and disables in
 * reverse order. CycleUpdated is raised after each change.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Solsarel.Industrial.Bus.Drivers
{
	public class Cs9010TestRamCycleController
	{
		private readonly Cs9010Service _cs9010Service;
		private Timer _testTimer;
		private DateTime _cycleStartTime;
		public int CycleCount { get; set; } = 0;
		public Cs9010TestRamCycleState CycleState { get; private set; }
		public int OnSeconds { get; set; } = 10;
		public int PeriodSeconds { get; set; } = 100;
		public int MaxCycles { get; set; } = 20;
		public double DutyCycle
		{
			get
			{
				// The casts keep the fraction that integer division would drop: the defaults give
				// 10 / 100 = 0.1.
				return (double)OnSeconds / (double)PeriodSeconds;
			}
		}
		public bool TestRunning { get; private set; } = false;
		public int CycleTimeSeconds
		{
			get
			{
				if (!TestRunning)
				{
					return 0;
				}

				var timeSpan = DateTime.Now - _cycleStartTime;
				// The time is measured from the start of the current cycle, which resets every
				// cycle, and rounded to whole seconds.
				return (int)Math.Round(timeSpan.TotalSeconds, 0);
			}
		}
		public event EventHandler CycleUpdated;
		private readonly Lock _testTimerLock = new Lock();
		public Cs9010TestRamCycleController(Cs9010Service cs9010Service)
		{
			_cs9010Service = cs9010Service;
		}
		public async Task<bool> StartCycleTest()
		{
			var success = await _cs9010Service.TrySetMotorState(true);
			// A nonzero result means the step failed, so it returns false before polling or the
			// timer start.
			if (success != 0)
			{
				return false;
			}
			success = await _cs9010Service.TryWriteEnable(true);
			if (success != 0)
			{
				return false;
			}
			success = await _cs9010Service.TryWriteRamTestEnable(true);
			if (success != 0)
			{
				return false;
			}
			_cs9010Service.StartAutoPoll();
			await _cs9010Service.TryWriteRamTestExtendRetract(true, false);

			CycleState = Cs9010TestRamCycleState.Loading;
			CycleCount = 0;
			StartTimer();
			TestRunning = true;
			CycleUpdated?.Invoke(this, EventArgs.Empty);
			return true;
		}
		public async Task StopCycleTest()
		{
			StopTimer();
			await _cs9010Service.TryWriteRamTestExtendRetract(false, false);
			await _cs9010Service.TryWriteRamTestEnable(false);
			await _cs9010Service.TryWriteEnable(false);
			await _cs9010Service.TrySetMotorState(false);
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
				_testTimer = new Timer(TestTimer_Update, null, System.TimeSpan.FromMilliseconds(100), System.TimeSpan.FromMilliseconds(100));
			}
		}
		private async void TestTimer_Update(object state)
		{
			var timeSpan = DateTime.Now - _cycleStartTime;

			// Both limits are measured from the same cycle start. With the defaults, the ram is
			// extended for 10 s of each 100 s period.
			if (CycleState == Cs9010TestRamCycleState.Loading && timeSpan.TotalSeconds > OnSeconds)
			{
				await _cs9010Service.TryWriteRamTestExtendRetract(false, false);
				CycleState = Cs9010TestRamCycleState.Dwelling;
			}
			else if (CycleState == Cs9010TestRamCycleState.Dwelling && timeSpan.TotalSeconds > PeriodSeconds)
			{
				CycleCount++;
				// With MaxCycles 20, the twentieth finished dwell raises CycleCount to 20 and ends
				// the test.
				if (CycleCount < MaxCycles)
				{
					_cycleStartTime = DateTime.Now;
					await _cs9010Service.TryWriteRamTestExtendRetract(true, false);
					CycleState = Cs9010TestRamCycleState.Loading;
				}
				else
				{
					// StopCycleTest disposes this timer and sets the state to Idle, so later ticks
					// stop.
					await StopCycleTest();
				}
			}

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
}
