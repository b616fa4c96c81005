using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Solsarel.Core.Updates.Maintenance;

/// <summary>
/// Installs a bundled solsarel-&lt;name&gt; .deb when it is absent, not fully installed, or older than
/// the newest bundled one, on machines that have the package's target. The install takes effect
/// from the next boot on.
/// </summary>
public abstract class BundledDebMaintenanceTask(
    IPrivilegedCommandRunner runner,
    ILogger logger,
    string name,
    string assetDirectory) : IMaintenanceTask
{
    private string PackageName => "solsarel-" + name;
    private Regex DebFilenamePattern => new(@"^" + Regex.Escape(PackageName) + @"_(?<version>[^_]+)_all\.deb$");

    public string Name => name;

    /// <summary>
    /// Whether this machine has what the package is for; without it the task has no work.
    /// </summary>
    protected abstract bool HasTarget { get; }

    private Task<string?> ResolveDebAsync(CancellationToken cancellationToken) =>
        MaintenanceDebResolver.ResolveNewestAsync(assetDirectory, PackageName + "_*_all.deb", DebFilenamePattern, cancellationToken);

    public async Task<bool> WouldDoWorkAsync(CancellationToken cancellationToken = default)
    {
        if (!HasTarget) return false;
        try
        {
            var deb = await ResolveDebAsync(cancellationToken);
            return deb is not null && await NeedsInstallAsync(deb, cancellationToken);
        }
        catch (Exception exception)
        {
            // As in DesktopDefaultsMaintenanceTask: a failed check counts as work.
            logger.LogWarning(exception, "{Task} pre-flight threw; assuming work needed", Name);
            return true;
        }
    }

    public async Task<MaintenanceResult> TryRunAsync(CancellationToken cancellationToken = default)
    {
        if (!HasTarget) return MaintenanceResult.Ok();
        var deb = await ResolveDebAsync(cancellationToken);
        if (deb is null)
        {
            logger.LogWarning("No {Package} .deb found in {AssetDir}", PackageName, assetDirectory);
            return MaintenanceResult.Failure();
        }
        if (!await NeedsInstallAsync(deb, cancellationToken)) return MaintenanceResult.Ok();
        logger.LogInformation("Installing {Package} from {Deb}", PackageName, deb);
        var install = await runner.RunAsync(["dpkg", "-i", deb], cancellationToken);
        return install.Succeeded ? MaintenanceResult.Ok(RebootRequest.Reboot) : MaintenanceResult.Failure();
    }

    private async Task<bool> NeedsInstallAsync(string deb, CancellationToken cancellationToken)
    {
        var version = DebFilenamePattern.Match(Path.GetFileName(deb)).Groups["version"].Value;
        return await InstalledPackage.IsAtLeastAsync(runner, PackageName, version, cancellationToken) != true;
    }
}
