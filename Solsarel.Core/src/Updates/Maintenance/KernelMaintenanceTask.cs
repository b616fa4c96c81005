using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Solsarel.Core.Updates.Maintenance;

/// <summary>
/// Installs the newest bundled kernel image package through the package install worker, which
/// stages it for a tryboot, unless that kernel or a newer one is already installed. A machine with
/// no kernel packages (its kernel is not dpkg's to manage) takes nothing.
/// </summary>
public class KernelMaintenanceTask(
    IPackageInstallCoordinator coordinator,
    IPrivilegedCommandRunner runner,
    ILogger<KernelMaintenanceTask> logger,
    string? assetDirectory = null) : IMaintenanceTask
{
    private readonly string _assetDirectory = assetDirectory
        ?? Path.Combine(AppContext.BaseDirectory, "maintenance/kernel");

    public string Name => "kernel";

    private Task<string?> ResolveDebAsync(CancellationToken cancellationToken) =>
        MaintenanceDebResolver.ResolveNewestAsync(_assetDirectory, InstalledPackage.KernelPrefix + "*.deb", DebFilenamePattern, cancellationToken);

    public async Task<bool> WouldDoWorkAsync(CancellationToken cancellationToken = default)
    {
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
        var deb = await ResolveDebAsync(cancellationToken);
        if (deb is null || !await NeedsInstallAsync(deb, cancellationToken)) return MaintenanceResult.Ok();

        logger.LogInformation("Installing kernel from {Deb}", deb);
        var status = new Progress<string?>(message => logger.LogInformation("Kernel install: {Status}", message));
        await using var session = await coordinator.OpenAsync(status, cancellationToken);
        if (session.RebootRequired)
        {
            // The worker takes nothing until an earlier install is finished by a reboot; the
            // kernel is installed on the pass after it.
            logger.LogWarning("Kernel install deferred: the system must restart first");
            return MaintenanceResult.Ok(RebootRequest.Reboot);
        }
        var install = await session.RunAsync(["dpkg", "-i", deb]);
        if (!install.Succeeded)
        {
            logger.LogWarning("Kernel install failed ({ExitCode}): {StdErr}", install.ExitCode, install.StdErr);
            return MaintenanceResult.Failure();
        }
        await session.CompleteAsync();
        return MaintenanceResult.Ok(RebootRequest.Reboot);
    }

    private async Task<bool> NeedsInstallAsync(string deb, CancellationToken cancellationToken)
    {
        var kernels = await InstalledPackage.InstalledKernelsAsync(runner, cancellationToken);
        if (kernels.Count == 0) return false;
        var match = DebFilenamePattern.Match(Path.GetFileName(deb));
        var package = match.Groups["package"].Value;
        var installed = await InstalledPackage.IsAtLeastAsync(runner, package, match.Groups["version"].Value, cancellationToken);
        // A kernel package dpkg knows: work when it is older or broken.
        if (installed is not null) return installed == false;
        // Not installed yet: work unless a newer kernel release is already there.
        return !kernels.Any(kernel => MaintenanceDebResolver.Compare(kernel, package) > 0);
    }

    private static readonly Regex DebFilenamePattern = new(
        @"^(?<package>linux-image-\d[^_]*)_(?<version>[^_]+)_[^_]+\.deb$", RegexOptions.Compiled);
}
