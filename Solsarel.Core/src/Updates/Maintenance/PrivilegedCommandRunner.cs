/*
 * Runs an argument list as root through non-interactive sudo and collects the exit code and both
 * output streams into one result. Package install sessions are not run here: opening one goes to
 * PackageInstallSession with the configured worker script. Each call starts its own process, and
 * the class keeps no state beyond the worker path.
 */
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Solsarel.Core.Updates.Maintenance;

/// <summary>
/// Runs single commands through sudo, and opens package install sessions with the privileged
/// worker under systemd-run (see PackageInstallSession).
/// </summary>
public class PrivilegedCommandRunner(
    ILogger<PrivilegedCommandRunner> logger,
    string? installWorkerPath = null) : IPrivilegedCommandRunner, IPackageInstallCoordinator
{
    /// <summary>
    /// Without an explicit path, the worker script is looked up under the application's own base
    /// directory, so it must be deployed beside the binaries.
    /// </summary>
    private readonly string _installWorkerPath = installWorkerPath
        ?? Path.Combine(AppContext.BaseDirectory, "maintenance/package-install-worker.py");

    public async Task<PrivilegedCommandResult> RunAsync(IReadOnlyList<string> argv,
        CancellationToken cancellationToken = default)
    {
        var start = new ProcessStartInfo("/usr/bin/sudo")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // sudo -n fails instead of prompting for a password. A caller that passes -n itself
        // repeats the flag, which sudo accepts.
        start.ArgumentList.Add("-n");
        foreach (var argument in argv)
        {
            start.ArgumentList.Add(argument);
        }

        using var process = new Process { StartInfo = start };
        try
        {
            process.Start();
        }
        catch (Win32Exception exception)
        {
            // No sudo on this machine: reported like a shell reports a missing command.
            logger.LogWarning(exception, "Cannot start privileged command {Command}", string.Join(' ', argv));
            return new PrivilegedCommandResult(127, "", exception.Message);
        }

        // Closing stdin at once gives a command that reads input an end of file, so it cannot wait
        // for input that will never come.
        process.StandardInput.Close();
        // Both streams are drained while the process runs, so a command that fills a pipe buffer
        // is not blocked before it can exit.
        var stdout = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderr = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // On cancellation, sudo and every child it started are killed before the cancellation
            // is rethrown, so no privileged command keeps running.
            process.Kill(entireProcessTree: true);
            throw;
        }

        var result = new PrivilegedCommandResult(process.ExitCode, await stdout, await stderr);
        if (!result.Succeeded)
        {
            logger.LogDebug("Privileged command {Command} exited with {ExitCode}: {StdErr}",
                string.Join(' ', argv), result.ExitCode, result.StdErr.Trim());
        }
        return result;
    }

    /// <summary>
    /// Splits only on spaces and does no quoting, so "echo 'a b'" becomes three arguments: echo, 'a
    /// and b'.
    /// </summary>
    public Task<PrivilegedCommandResult> RunAsync(string commandLine, CancellationToken cancellationToken = default) =>
        RunAsync(commandLine.Split(' ', StringSplitOptions.RemoveEmptyEntries), cancellationToken);

    public async Task<IPackageInstallSession> OpenAsync(IProgress<string?> status,
        CancellationToken cancellationToken = default) =>
        await PackageInstallSession.OpenAsync(_installWorkerPath, status, cancellationToken);
}
