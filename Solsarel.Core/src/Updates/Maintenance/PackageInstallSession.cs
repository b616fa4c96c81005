/*
 * Runs privileged commands through one long-lived Python worker. The worker is started by sudo -n
 * and systemd-run in its own transient unit, wrapped in systemd-inhibit so shutdown and sleep are
 * blocked while it runs. The two sides exchange one JSON object per line. The worker first sends
 * either reboot-required, which leaves the session finished, or ready with its repair and tryboot
 * flags. After that, each RunAsync writes an argv object and reads a result, and CompleteAsync
 * writes a finish request and reads finished. ReadAsync is the only reader of the worker's output.
 * A one-slot semaphore keeps a request and its reply from interleaving with another on the pipes.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Solsarel.Core.Updates.Maintenance;

public sealed class PackageInstallException : Exception
{
    public PackageInstallException(string message) : base(message) { }
}

internal sealed class PackageInstallSession : IPackageInstallSession, IAsyncDisposable
{
    private readonly Process _process;
    /// <summary>
    /// Stderr is read from construction on, so its pipe is drained and its full text is ready when
    /// stdout ends early.
    /// </summary>
    private readonly Task<string> _stderr;
    private readonly SemaphoreSlim _commands = new(1);
    private readonly IProgress<string>? _status;
    /// <summary>
    /// Set after reboot-required or a finished reply. From then on, RunAsync refuses and
    /// CompleteAsync returns at once.
    /// </summary>
    private bool _finished;
    private bool _disposed;

    public bool RebootRequired { get; private set; }
    public bool RebootAfterRepair { get; private set; }
    public bool TrybootStaged { get; private set; }

    private PackageInstallSession(Process process, IProgress<string>? status)
    {
        _process = process;
        _status = status;
        _stderr = process.StandardError.ReadToEndAsync();
    }

    /// <summary>
    /// Arguments are added one by one, so no shell quoting applies. sudo -n fails rather than
    /// prompting. systemd-run --wait --pipe keeps stdio connected and waits for the unit, and each
    /// unit name gets a fresh GUID. The properties give no stop timeout, no SIGKILL, and signal
    /// only the main process. python3 -I runs isolated from the user environment, and -B writes no
    /// bytecode.
    /// </summary>
    internal static ProcessStartInfo StartInfo(string worker)
    {
        var start = new ProcessStartInfo("/usr/bin/sudo")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in new[]
        {
            "-n", "/usr/bin/systemd-run", "--quiet", "--collect", "--wait", "--pipe",
            "--unit=m50-package-install-" + Guid.NewGuid().ToString("N"), "--property=Type=exec",
            "--property=TimeoutStopSec=infinity", "--property=SendSIGKILL=no", "--property=KillMode=process",
            "/usr/bin/systemd-inhibit", "--what=shutdown:sleep", "--mode=block", "--who=M50",
            "--why=Installing system software", "/usr/bin/python3", "-I", "-B", worker
        })
        {
            start.ArgumentList.Add(argument);
        }
        return start;
    }

    public static async Task<PackageInstallSession> OpenAsync(
        string worker, IProgress<string>? status, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!File.Exists(worker)) throw new PackageInstallException("The system installer is missing from this application package.");

        var process = new Process { StartInfo = StartInfo(worker) };
        process.Start();
        var session = new PackageInstallSession(process, status);
        try
        {
            // Only while the first message is awaited, cancellation closes the worker's input. An
            // InvalidOperationException from that close is ignored.
            using var registration = cancellationToken.Register(() =>
            {
                try { process.StandardInput.Close(); } catch (InvalidOperationException) { }
            });
            var message = await session.ReadAsync();
            if (message.GetProperty("type").GetString() == "reboot-required")
            {
                session.RebootRequired = true;
                session._finished = true;
            }
            else
            {
                RequireType(message, "ready");
                session.RebootAfterRepair = message.GetProperty("rebootAfterRepair").GetBoolean();
                session.TrybootStaged = message.GetProperty("trybootStaged").GetBoolean();
            }
            // Checked again after the handshake, so a cancellation that arrived during it disposes
            // the session instead of returning it.
            cancellationToken.ThrowIfCancellationRequested();
            return session;
        }
        catch
        {
            // Disposing waits for the worker to exit before the exception is rethrown.
            await session.DisposeAsync();
            throw;
        }
    }

    private async Task<JsonElement> ReadAsync()
    {
        while (true)
        {
            var line = await _process.StandardOutput.ReadLineAsync();
            if (line is null)
            {
                // End of stdout means the worker has stopped, so wait for its exit and put its
                // stderr text in the exception.
                await _process.WaitForExitAsync();
                var error = await _stderr;
                throw new PackageInstallException("The system installer stopped unexpectedly. " + error.Trim());
            }
            using var document = JsonDocument.Parse(line);
            // Clone lets the element outlive the JsonDocument disposed at the end of this
            // iteration.
            var message = document.RootElement.Clone();
            switch (message.GetProperty("type").GetString())
            {
                // Progress messages are reported as status text and reading goes on, so callers
                // only ever see the reply they await.
                case "waiting":
                    _status?.Report("Waiting for another system update to finish…");
                    continue;
                case "repairing":
                    _status?.Report("Restoring an interrupted system update…");
                    continue;
                case "error":
                    throw new PackageInstallException(
                        message.GetProperty("message").GetString() ?? "System installation failed.");
                default:
                    // Any other type goes back to the caller, which checks it, mostly with
                    // RequireType.
                    return message;
            }
        }
    }

    private static void RequireType(JsonElement message, string expected)
    {
        if (message.GetProperty("type").GetString() != expected)
            throw new PackageInstallException("The system installer returned an unexpected response.");
    }

    public async Task<PrivilegedCommandResult> RunAsync(IReadOnlyList<string> argv)
    {
        await _commands.WaitAsync();
        try
        {
            // Checked after taking the semaphore, so a completion that ran first is seen.
            if (_finished || _disposed) throw new PackageInstallException("The package installation session is closed.");
            // Example request line: {"argv":["dpkg","-i","x.deb"]}.
            await _process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { argv }));
            await _process.StandardInput.FlushAsync();
            var result = await ReadAsync();
            RequireType(result, "result");
            return new PrivilegedCommandResult(
                result.GetProperty("exitCode").GetInt32(),
                result.GetProperty("stdout").GetString() ?? "",
                result.GetProperty("stderr").GetString() ?? "");
        }
        finally
        {
            _commands.Release();
        }
    }

    public async Task CompleteAsync()
    {
        await _commands.WaitAsync();
        try
        {
            if (_finished) return;
            await _process.StandardInput.WriteLineAsync("{\"finish\":true}");
            await _process.StandardInput.FlushAsync();
            var message = await ReadAsync();
            RequireType(message, "finished");
            // The worker's final answer replaces the tryboot flag it reported at ready.
            TrybootStaged = message.GetProperty("trybootStaged").GetBoolean();
            _finished = true;
        }
        finally
        {
            _commands.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        // Closing stdin ends the worker's input. Stdout is then read until the worker closes it,
        // and stderr is awaited, so both pipes are drained around the wait for exit.
        _process.StandardInput.Close();
        await _process.StandardOutput.ReadToEndAsync();
        await _process.WaitForExitAsync();
        await _stderr;
        _process.Dispose();
    }
}
