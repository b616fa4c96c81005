namespace Solsarel.Core.Updates.Maintenance;

public interface IPackageInstallCoordinator
{
    /// <summary>
    /// Status messages may be null, as the IProgress&lt;string?&gt; type allows.
    /// </summary>
    Task<IPackageInstallSession> OpenAsync(IProgress<string?> status,
        CancellationToken cancellationToken = default);
}

public interface IPackageInstallSession : IAsyncDisposable
{
    bool RebootRequired { get; }
    bool RebootAfterRepair { get; }
    bool TrybootStaged { get; }

    /// <summary>
    /// Runs one command in the worker. Refused once the session is finished.
    /// </summary>
    Task<PrivilegedCommandResult> RunAsync(IReadOnlyList<string> argv);

    Task CompleteAsync();
}
