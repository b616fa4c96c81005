/*
 * Lets the app restart itself, exit, or power off the machine by launching bash commands and then
 * closing the Avalonia desktop lifetime. ProgramRestart and Shutdown each start a background bash
 * command, log any launch failure, and then call ProgramExit. ProgramExit asks the classic desktop
 * lifetime to shut down, either directly on the UI thread or by posting to the dispatcher.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.Logging;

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
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "/bin/bash",
                // Wait for current instance to be gone before starting new one
                Arguments = $"-c \"while kill -0 {Environment.ProcessId} 2>/dev/null; do sleep 0.5; done; setsid m50-ui &\"",
                CreateNoWindow = false,
                UseShellExecute = true
            };
            _logger.LogInformation("Starting restart command: {FileName} {Arguments}", psi.FileName, psi.Arguments);
            using var proc = new System.Diagnostics.Process { StartInfo = psi };
            // Disposing the Process object releases only the handle; the bash command keeps
            // running after this method returns.
            var started = proc.Start();
            _logger.LogInformation("Restart command launched: {Started}", started);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to restart program");
        }
        // Ensure the UI sees the exit on the UI thread.
        _logger.LogInformation("ProgramRestart calling ProgramExit");
        // This runs even if the launch threw, so a failed restart still closes the app.
        ProgramExit();
    }

    public void ProgramExit()
    {
        // TryShutdown has to run on the UI thread, so this check picks between calling it directly
        // and posting it to the dispatcher.
        var isUiThread = global::Avalonia.Threading.Dispatcher.UIThread.CheckAccess();
        _logger.LogInformation("ProgramExit called (ui thread: {IsUiThread})", isUiThread);
        if (global::Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            if (isUiThread)
            {
                // Exit code 0. It returns false if a close handler cancelled the shutdown, and the
                // app then keeps running.
                var shutdownRequested = desktop.TryShutdown(0);
                _logger.LogInformation("ProgramExit requested shutdown: {ShutdownRequested}", shutdownRequested);
                return;
            }

            // The posted call is not awaited, so this method returns before the shutdown happens
            // and its result is logged later.
            global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                var shutdownRequested = desktop.TryShutdown(0);
                _logger.LogInformation(
                    "ProgramExit requested shutdown (ui thread): {ShutdownRequested}",
                    shutdownRequested);
            });
            return;
        }

        // Nothing is closed when there is no current application or its lifetime is not a classic
        // desktop one.
        _logger.LogWarning("ProgramExit could not access desktop lifetime");
    }

    public void Shutdown()
    {
        _logger.LogInformation("Shutdown called");
        try
        {
            // The four-second sleep leaves time for the ProgramExit call below to close the UI
            // before power-off.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "/bin/bash",
                Arguments = "-c \"sleep 4; sudo shutdown -P now\"",
                CreateNoWindow = false,
                UseShellExecute = true
            };
            _logger.LogInformation("Starting shutdown command: {FileName} {Arguments}", psi.FileName, psi.Arguments);
            using var proc = new System.Diagnostics.Process { StartInfo = psi };
            var started = proc.Start();
            _logger.LogInformation("Shutdown command launched: {Started}", started);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to shutdown system");
        }
        // Make the app exit so the UI doesn't continue.
        _logger.LogInformation("Shutdown calling ProgramExit");
        ProgramExit();
    }

    public bool CanShutdown()
    {
        // Always true, so callers never hide the shutdown option.
        return true;
    }
}
