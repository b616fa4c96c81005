/*
 * Installs the bundled desktop-defaults .deb through a privileged command runner when the package
 * is missing, not fully installed, or older than the bundled one. The .deb is whichever one
 * MaintenanceDebResolver.ResolveNewestAsync picks from the asset directory. NeedsInstallAsync asks
 * dpkg-query for the package's status and version, then uses dpkg --compare-versions against the
 * version taken from the .deb's filename. WouldDoWorkAsync answers true on any exception, while
 * TryRunAsync lets the same exceptions propagate. A successful install returns Ok with a reboot
 * request.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Solsarel.Core.Updates.Maintenance;

public class DesktopDefaultsMaintenanceTask(
    IPrivilegedCommandRunner runner,
    ILogger<DesktopDefaultsMaintenanceTask> logger,
    string? assetDirectory = null) : IMaintenanceTask
{
    private const string PackageName = "solsarel-desktop-defaults";
    private readonly string _assetDirectory = assetDirectory
        ?? Path.Combine(AppContext.BaseDirectory, "maintenance/desktop-defaults");

    public string Name => "desktop-defaults";

    private async Task<string?> ResolveDebAsync(CancellationToken cancellationToken) =>
        await MaintenanceDebResolver.ResolveNewestAsync(_assetDirectory, "solsarel-desktop-defaults_*_all.deb", DebFilenamePattern, cancellationToken);

    public async Task<bool> WouldDoWorkAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var deb = await ResolveDebAsync(cancellationToken);
            // No .deb counts as no work here, although TryRunAsync reports that same case as a
            // failure.
            return deb is not null && await NeedsInstallAsync(deb, cancellationToken);
        }
        catch (Exception exception)
        {
            // The catch takes every exception, cancellation included, and answers true.
            logger.LogWarning(exception, "{Task} pre-flight threw; assuming work needed", Name);
            return true;
        }
    }

    public async Task<MaintenanceResult> TryRunAsync(CancellationToken cancellationToken = default)
    {
        var deb = await ResolveDebAsync(cancellationToken);
        if (deb is null)
        {
            logger.LogWarning("No desktop defaults .deb found in {AssetDir}", _assetDirectory);
            return MaintenanceResult.Failure();
        }
        // Checked again here, so an already current package returns Ok without a reboot request.
        if (!await NeedsInstallAsync(deb, cancellationToken))
        {
            return MaintenanceResult.Ok();
        }
        logger.LogInformation("Installing desktop defaults from {Deb}", deb);
        var install = await runner.RunAsync(["dpkg", "-i", deb], cancellationToken);
        return install.Succeeded ? MaintenanceResult.Ok(RebootRequest.Reboot) : MaintenanceResult.Failure();
    }

    private async Task<bool> NeedsInstallAsync(string deb, CancellationToken cancellationToken)
    {
        var query = await runner.RunAsync(["dpkg-query", "-W", "-f=${db:Status-Status} ${Version}", PackageName], cancellationToken);
        // dpkg-query exits 1 when it finds no such package, which is taken as never installed.
        if (query.ExitCode == 1) return true;
        if (!query.Succeeded) throw new InvalidOperationException("Cannot query desktop defaults: " + query.StdErr);
        var parts = query.StdOut.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        // Example: "installed 1.4-2" splits into status and version. "config-files 1.4-2", or
        // "installed" with no version, needs an install.
        if (parts.Length != 2 || parts[0] != "installed") return true;
        // Example: solsarel-desktop-defaults_1.5_all.deb gives version 1.5.
        var version = DebFilenamePattern.Match(Path.GetFileName(deb)).Groups["version"].Value;
        // dpkg --compare-versions exits 0 when installed >= bundled and 1 when not, so exit 1
        // means an install is needed. Any other exit code throws.
        var compare = await runner.RunAsync(["dpkg", "--compare-versions", parts[1], "ge", version], cancellationToken);
        if (compare.ExitCode is not (0 or 1)) throw new InvalidOperationException("Cannot compare desktop defaults versions: " + compare.StdErr);
        return compare.ExitCode == 1;
    }

    private static readonly Regex DebFilenamePattern = new(
        @"^solsarel-desktop-defaults_(?<version>[^_]+)_all\.deb$", RegexOptions.Compiled);
}
