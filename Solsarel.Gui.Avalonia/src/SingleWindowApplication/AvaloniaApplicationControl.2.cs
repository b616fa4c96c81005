/*
 * Controls the running app's lifetime from the UI: exiting, relaunching, and powering off the
 * machine. ProgramRestart and Shutdown each start a detached bash command that sleeps four
 * seconds, then call ProgramExit. ProgramExit asks Avalonia's classic desktop lifetime to shut
 * down on the UI thread. The process launch is fire-and-forget, so the delayed command runs while
 * this instance is closing.
 */
using System;
using System.Diagnostics;
using Avalonia;
using Microsoft.Extensions.Logging;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Threading;

namespace Solsarel.Gui.Avalonia.SingleWindowApplication;

public class AvaloniaApplicationControl : IApplicationControl
{
    private readonly string _shutdownRequestFile;
    
    private readonly ILogger<AvaloniaApplicationControl> _logger;
    
    public AvaloniaApplicationControl(string shutdownRequestFile, ILogger<AvaloniaApplicationControl> logger)
    {
        _shutdownRequestFile = shutdownRequestFile;
        _logger = logger;
    }
    
    public void ProgramRestart()
    {
        _logger.LogInformation("ProgramRestart called");
        try
        {
            // Bash sleeps four seconds before starting the relaunch in the background;
            // Process.Start returns at once, so ProgramExit below runs during that delay.
            var startInfo = new ProcessStartInfo
            {
                FileName = "/bin/bash",
                Arguments = @"-c ""sleep 4; m50-ui &""",
                CreateNoWindow = false,
                UseShellExecute = true
            };

            _logger.LogInformation("Starting restart command: {FileName} {Arguments}", startInfo.FileName, startInfo.Arguments);

            // Disposing the Process object only releases its handle; the bash command keeps
            // running.
            using var process = new Process();
            process.StartInfo = startInfo;
            var started = process.Start();
            _logger.LogInformation("Restart command launched: {Started}", started);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to restart program");
        }

        // Reached even when the launch threw, so the app exits whether or not the relaunch
        // started.
        _logger.LogInformation("ProgramRestart calling ProgramExit");
        ProgramExit();
    }
    
    public void ProgramExit()
    {
        // TryShutdown must run on the UI thread, so the current thread is checked to choose
        // between a direct call and dispatching.
        var isUiThread = Dispatcher.UIThread.CheckAccess();
        _logger.LogInformation("ProgramExit called (ui thread: {IsUiThread})", isUiThread);
        var lifetime = global::Avalonia.Application.Current?.ApplicationLifetime;
        if (lifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            if (isUiThread)
            {
                var shutdownRequested = desktop.TryShutdown();
                _logger.LogInformation("ProgramExit requested shutdown: {ShutdownRequested}", shutdownRequested);
                return;
            }

            // Not awaited: off the UI thread this method returns before shutdown is attempted, and
            // the result is only logged.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                var shutdownRequested = desktop.TryShutdown();
                _logger.LogInformation("ProgramExit requested shutdown (ui thread): {ShutdownRequested}", shutdownRequested);
            });
            return;
        }

        // Without a classic desktop lifetime, for example when there is no current Application,
        // nothing exits; the call only logs.
        _logger.LogWarning("ProgramExit could not access desktop lifetime");
    }
    
    public void Shutdown()
    {
        _logger.LogInformation("Shutdown called");
        try
        {
            // Same delayed pattern as ProgramRestart, but powers the machine off via sudo
            // shutdown.
            var startInfo = new ProcessStartInfo
            {
                FileName = "/bin/bash",
                Arguments = @"-c ""sleep 4; sudo shutdown -P now""",
                CreateNoWindow = false,
                UseShellExecute = true
            };

            _logger.LogInformation("Starting shutdown command: {FileName} {Arguments}", startInfo.FileName, startInfo.Arguments);

            using var process = new Process();
            process.StartInfo = startInfo;
            var started = process.Start();
            _logger.LogInformation("Shutdown command launched: {Started}", started);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to shutdown system");
        }

        _logger.LogInformation("Shutdown calling ProgramExit");
        ProgramExit();
    }
    
    public bool CanShutdown()
    {
        return true;
    }
}
