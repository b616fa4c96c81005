using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Solsarel.Core.Updates.Maintenance;

/// <summary>
/// Installs the bundled boot splash theme package, whose installation makes it plymouth's default
/// theme, when it is absent, not fully installed, or older than the newest bundled .deb. A machine
/// without plymouth takes nothing.
/// </summary>
public class PlymouthThemeMaintenanceTask(
    IPrivilegedCommandRunner runner,
    ILogger<PlymouthThemeMaintenanceTask> logger,
    string? assetDirectory = null,
    string? plymouthThemesDirectory = null) : IMaintenanceTask
{
    private const string PackageName = "solsarel-plymouth-theme";
    private readonly string _assetDirectory = assetDirectory
        ?? Path.Combine(AppContext.BaseDirectory, "maintenance/plymouth-theme");
    private readonly string _plymouthThemesDirectory = plymouthThemesDirectory ?? "/usr/share/plymouth/themes";

    public string Name => "plymouth-theme";

    private bool HasPlymouth => Directory.Exists(_plymouthThemesDirectory);

    private Task<string?> ResolveDebAsync(CancellationToken cancellationToken) =>
        MaintenanceDebResolver.ResolveNewestAsync(_assetDirectory, PackageName + "_*_all.deb", DebFilenamePattern, cancellationToken);

    public async Task<bool> WouldDoWorkAsync(CancellationToken cancellationToken = default)
    {
        if (!HasPlymouth) return false;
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
        if (!HasPlymouth) return MaintenanceResult.Ok();
        var deb = await ResolveDebAsync(cancellationToken);
        if (deb is null)
        {
            logger.LogWarning("No plymouth theme .deb found in {AssetDir}", _assetDirectory);
            return MaintenanceResult.Failure();
        }
        if (!await NeedsInstallAsync(deb, cancellationToken)) return MaintenanceResult.Ok();
        logger.LogInformation("Installing plymouth theme from {Deb}", deb);
        var install = await runner.RunAsync(["dpkg", "-i", deb], cancellationToken);
        // The splash lives in the initramfs, so it shows from the next boot on.
        return install.Succeeded ? MaintenanceResult.Ok(RebootRequest.Reboot) : MaintenanceResult.Failure();
    }

    private async Task<bool> NeedsInstallAsync(string deb, CancellationToken cancellationToken)
    {
        var version = DebFilenamePattern.Match(Path.GetFileName(deb)).Groups["version"].Value;
        return await InstalledPackage.IsAtLeastAsync(runner, PackageName, version, cancellationToken) != true;
    }

    private static readonly Regex DebFilenamePattern = new(
        @"^solsarel-plymouth-theme_(?<version>[^_]+)_all\.deb$", RegexOptions.Compiled);
}
