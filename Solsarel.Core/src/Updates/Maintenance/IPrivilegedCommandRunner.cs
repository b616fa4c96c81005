namespace Solsarel.Core.Updates.Maintenance;

/// <summary>
/// Runs a command with root rights. A failed command is reported in the result, not thrown.
/// </summary>
public interface IPrivilegedCommandRunner
{
    Task<PrivilegedCommandResult> RunAsync(IReadOnlyList<string> argv, CancellationToken cancellationToken = default);

    /// <summary>
    /// The command line is split at spaces; no quoting is understood.
    /// </summary>
    Task<PrivilegedCommandResult> RunAsync(string commandLine, CancellationToken cancellationToken = default);
}

public sealed record PrivilegedCommandResult(int ExitCode, string StdOut, string StdErr)
{
    public bool Succeeded => ExitCode == 0;
}
