namespace Solsarel.Core.Updates.Maintenance;

/// <summary>
/// One job of a system update pass, such as installing a bundled package.
/// </summary>
public interface IMaintenanceTask
{
    string Name { get; }

    /// <summary>
    /// A cheap check whether TryRunAsync would change anything.
    /// </summary>
    Task<bool> WouldDoWorkAsync(CancellationToken cancellationToken = default);

    Task<MaintenanceResult> TryRunAsync(CancellationToken cancellationToken = default);
}
