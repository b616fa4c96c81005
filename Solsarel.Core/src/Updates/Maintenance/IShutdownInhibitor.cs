namespace Solsarel.Core.Updates.Maintenance;

/// <summary>
/// Keeps the machine from being shut down while an update writes to the disk. Disposing the
/// returned handle lets shutdown go ahead again.
/// </summary>
public interface IShutdownInhibitor
{
    Task<IAsyncDisposable> InhibitAsync(string reason, CancellationToken cancellationToken = default);
}
