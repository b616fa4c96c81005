using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Solsarel.Core.Updates.Maintenance;

/// <summary>
/// Installs the bundled tryboot helper, which commits a kernel booted once with tryboot, when it
/// is absent, not fully installed, or older than the newest bundled .deb. Only boards whose
/// bootloader supports tryboot (it reports the flag in the device tree) take it.
/// </summary>
public class TrybootHelperMaintenanceTask(
    IPrivilegedCommandRunner runner,
    ILogger<TrybootHelperMaintenanceTask> logger,
    string? assetDirectory = null,
    string? trybootFlagPath = null) : IMaintenanceTask
{
    private const string PackageName = "solsarel-tryboot-helper";
    private readonly string _assetDirectory = assetDirectory
        ?? Path.Combine(AppContext.BaseDirectory, "maintenance/tryboot-helper");
    private readonly string _trybootFlagPath = trybootFlagPath ?? "/proc/device-tree/chosen/bootloader/tryboot";

    public string Name => "tryboot-helper";

    private bool HasTryboot => File.Exists(_trybootFlagPath);

    private Task<string?> ResolveDebAsync(CancellationToken cancellationToken) =>
        MaintenanceDebResolver.ResolveNewestAsync(_assetDirectory, PackageName + "_*_all.deb", DebFilenamePattern, cancellationToken);

    public async Task<bool> WouldDoWorkAsync(CancellationToken cancellationToken = default)
    {
        if (!HasTryboot) return false;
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
        if (!HasTryboot) return MaintenanceResult.Ok();
        var deb = await ResolveDebAsync(cancellationToken);
        if (deb is null)
        {
            logger.LogWarning("No tryboot helper .deb found in {AssetDir}", _assetDirectory);
            return MaintenanceResult.Failure();
        }
        if (!await NeedsInstallAsync(deb, cancellationToken)) return MaintenanceResult.Ok();
        logger.LogInformation("Installing tryboot helper from {Deb}", deb);
        var install = await runner.RunAsync(["dpkg", "-i", deb], cancellationToken);
        // The helper is a boot-time service: it works from the next boot on.
        return install.Succeeded ? MaintenanceResult.Ok(RebootRequest.Reboot) : MaintenanceResult.Failure();
    }

    private async Task<bool> NeedsInstallAsync(string deb, CancellationToken cancellationToken)
    {
        var version = DebFilenamePattern.Match(Path.GetFileName(deb)).Groups["version"].Value;
        return await InstalledPackage.IsAtLeastAsync(runner, PackageName, version, cancellationToken) != true;
    }

    private static readonly Regex DebFilenamePattern = new(
        @"^solsarel-tryboot-helper_(?<version>[^_]+)_all\.deb$", RegexOptions.Compiled);
}
