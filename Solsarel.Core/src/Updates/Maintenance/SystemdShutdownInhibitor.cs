using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Solsarel.Core.Updates.Maintenance;

/// <summary>
/// Holds a systemd-inhibit block lock on shutdown and sleep. The lock's process waits on its
/// stdin, so it ends when the handle is disposed or this program dies, and no lock outlives us.
/// </summary>
public class SystemdShutdownInhibitor(ILogger<SystemdShutdownInhibitor> logger) : IShutdownInhibitor
{
    public Task<IAsyncDisposable> InhibitAsync(string reason, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var start = new ProcessStartInfo("/usr/bin/systemd-inhibit")
        {
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in new[]
                 {
                     "--what=shutdown:sleep", "--mode=block", "--who=M50", "--why=" + reason, "/bin/cat"
                 })
        {
            start.ArgumentList.Add(argument);
        }

        var process = new Process { StartInfo = start };
        try
        {
            process.Start();
        }
        catch (Win32Exception exception)
        {
            // Without systemd nothing can be held; the update goes ahead unprotected.
            logger.LogWarning(exception, "Cannot inhibit shutdown for {Reason}", reason);
            process.Dispose();
            return Task.FromResult<IAsyncDisposable>(new Released(null));
        }

        logger.LogDebug("Shutdown inhibited: {Reason}", reason);
        return Task.FromResult<IAsyncDisposable>(new Released(process));
    }

    private sealed class Released(Process? process) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            if (process is null) return;
            // cat sees the end of its input and exits, and systemd-inhibit drops the lock with it.
            process.StandardInput.Close();
            await process.WaitForExitAsync();
            process.Dispose();
            process = null;
        }
    }
}
