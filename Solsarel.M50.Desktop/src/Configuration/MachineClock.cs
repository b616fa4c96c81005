using Solsarel.Core;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Solsarel.Core.Configuration;
using Solsarel.Core.Updates.Maintenance;
using Microsoft.Extensions.Logging;

namespace Solsarel.M50.Desktop.Configuration;

/// <summary>
/// Verifies the machine clock, the one thing every timestamp, report
/// and logfile depends on.
///
/// Two lower bounds are used: the moment this build was cut, and the
/// persisted last-seen time. The clock only ever moves forward, so an
/// unsynchronized clock that lies well before the later of the two is
/// taken to be wrong. The user can then set the time by hand.
/// </summary>
public class MachineClock
{
    /// <summary>
    /// Runs once: a missing or unparsable BuildDate metadata value leaves BuiltAt null, and a date
    /// without an offset is read as UTC.
    /// </summary>
    static MachineClock()
    {
        var built = typeof(MachineClock).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildDate")?.Value;
        BuiltAt = built is not null
                  && DateTimeOffset.TryParse(built, CultureInfo.InvariantCulture,
                       DateTimeStyles.AssumeUniversal, out var t)
            ? t
            : null;
    }

    /// <summary>
    /// Production wiring: the real clock, the timedatectl query and the build date read at startup.
    /// </summary>
    public MachineClock(
        ApplicationSettings settings,
        IPrivilegedCommandRunner runner,
        ILogger<MachineClock> logger)
        : this(settings, runner, logger, () => DateTimeOffset.Now, IsSynchronizedAsync, BuiltAt)
    {
    }

    /// <summary>
    /// Lets tests supply the current time, the sync state and the build date.
    /// </summary>
    public MachineClock(
        ApplicationSettings settings,
        IPrivilegedCommandRunner runner,
        ILogger<MachineClock> logger,
        Func<DateTimeOffset> now,
        Func<Task<bool>> synchronized,
        DateTimeOffset? built)
    {
        _settings = settings;
        _runner = runner;
        _logger = logger;
        _now = now;
        _synchronized = synchronized;
        Built = built;
    }

    /// <summary>
    /// Test seam: DateTimeOffset.Now and timedatectl are both immovable
    /// from a test, and the clock's decisions all depend on them.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<Task<bool>> _synchronized;

    /// <summary>
    /// One day of slack. With Earliest at noon, a clock reading 23 hours earlier passes and one
    /// reading 25 hours earlier is wrong.
    /// </summary>
    private static readonly TimeSpan Tolerance = TimeSpan.FromDays(1);

    private readonly ApplicationSettings _settings;
    private readonly IPrivilegedCommandRunner _runner;
    private readonly ILogger<MachineClock> _logger;

    /// <summary>The settings file is the whole memory this has.</summary>
    private ClockConfig Config
    {
        get
        {
            // A missing config is created and registered, so LastSeen has somewhere to live. It is
            // written to disk only on the next save.
            var config = _settings.Get<ClockConfig>();
            if (config is not null)
            {
                return config;
            }

            config = new ClockConfig();
            _settings.Update(config);
            return config;
        }
    }

    /// <summary>
    /// Raised after every CheckAsync and after each successful SetAsync.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// False until CheckAsync or SetAsync has run.
    /// </summary>
    public bool IsWrong { get; private set; }

    /// <summary>
    /// When this build was cut: the binary cannot run before it exists.
    /// </summary>
    public DateTimeOffset? Built { get; }

    /// <summary>
    /// The earliest moment the clock can possibly be right: the build
    /// cannot have run before it was cut, and the clock cannot be before
    /// the last time it was seen. The later of those two is the one that counts.
    /// </summary>
    public DateTimeOffset Earliest =>
        new[] { Built, Config.LastSeen }.Where(d => d is not null).Select(d => d!.Value)
                                  .DefaultIfEmpty(DateTimeOffset.MinValue).Max();

    public static DateTimeOffset? BuiltAt { get; }

    /// <summary>
    /// A synchronized clock is never wrong. Otherwise the clock is wrong
    /// when it lies more than the tolerance before <see cref="Earliest"/>;
    /// a clock that is not wrong is remembered as the latest time seen.
    /// </summary>
    public async Task CheckAsync()
    {
        var now = _now();
        var isSynced = await _synchronized();

        // A synchronized clock short-circuits the bound check entirely.
        IsWrong = !isSynced && Earliest - DateTimeOffset.MinValue > Tolerance && now < Earliest - Tolerance;

        if (IsWrong)
        {
            _logger.LogWarning("Clock not set: {Now} is before {Earliest}", now, Earliest);
        }
        else
        {
            // Keeps the later of now and the stored LastSeen, so a clock that drifts back within
            // tolerance never lowers the bound. With nothing stored, now is used.
            await SeenAsync(now > Config.LastSeen.GetValueOrDefault(now) ? now : Config.LastSeen.GetValueOrDefault(now));
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Sets the clock to the local time the user entered. Returns null on
    /// success, otherwise the reason it failed.
    /// </summary>
    public async Task<string?> SetAsync(DateTime local)
    {
        // NTP would pull the clock straight back while the time is set.
        var ntp = await _runner.RunAsync(
            ["-n", "timedatectl", "set-ntp", "false"], CancellationToken.None);
        // Stops before the time is touched, so NTP is never left off after this failure.
        if (!ntp.Succeeded)
        {
            return ProgramOutput.Reason(ntp.StdErr, ntp.ExitCode);
        }

        var set = await _runner.RunAsync(
            ["-n", "timedatectl", "set-time", local.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)],
            CancellationToken.None);

        // Put NTP back whatever happened.
        await _runner.RunAsync(["-n", "timedatectl", "set-ntp", "true"], CancellationToken.None);

        // Checked only after NTP has been switched back on.
        if (!set.Succeeded)
        {
            return ProgramOutput.Reason(set.StdErr, set.ExitCode);
        }

        IsWrong = false;
        // The entered time replaces LastSeen even if it is earlier. This is the only path that
        // lets the bound move backwards.
        await SeenAsync(new DateTimeOffset(local));
        Changed?.Invoke(this, EventArgs.Empty);
        return null;
    }

    /// <summary>
    /// Remembered so the next boot validates its own measurements against
    /// something that observed them, rather than only against the build.
    /// </summary>
    private async Task SeenAsync(DateTimeOffset when)
    {
        // Config re-reads the settings on each access, so this writes to the stored instance.
        Config.LastSeen = when;
        await _settings.SaveSettingsAsync();
    }

    /// <summary>
    /// Asks timedatectl directly, without the privileged runner, whether
    /// the clock is synchronized. Any failure to run it counts as not
    /// synchronized.
    /// </summary>
    private static async Task<bool> IsSynchronizedAsync()
    {
        try
        {
            var start = new ProcessStartInfo("timedatectl")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var argument in new[] { "show", "-p", "NTPSynchronized", "--value" })
            {
                start.ArgumentList.Add(argument);
            }

            // A null process counts as not synchronized.
            using var process = Process.Start(start);
            if (process is null)
            {
                return false;
            }

            // Standard output is read before waiting for exit, so a full output pipe cannot block
            // the child.
            var output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            // Only an exact "yes" after trimming counts as synchronized.
            return output.Trim() == "yes";
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
