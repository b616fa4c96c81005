using Microsoft.Extensions.Logging;

namespace Solsarel.Core.Updates.Maintenance;

/// <summary>
/// Purges the kernel packages left behind by kernel updates, keeping the running kernel and the
/// newest one installed (which may be staged for its first boot). Removes nothing while the
/// running kernel is not one of the installed packages.
/// </summary>
public class KernelCleanupService(
    IPrivilegedCommandRunner runner,
    ILogger<KernelCleanupService> logger,
    string? osReleasePath = null)
{
    private readonly string _osReleasePath = osReleasePath ?? "/proc/sys/kernel/osrelease";

    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        var kernels = await InstalledPackage.InstalledKernelsAsync(runner, cancellationToken);
        if (kernels.Count <= 1 || !File.Exists(_osReleasePath)) return;

        var running = InstalledPackage.KernelPrefix + (await File.ReadAllTextAsync(_osReleasePath, cancellationToken)).Trim();
        if (!kernels.Contains(running))
        {
            logger.LogInformation("Running kernel {Kernel} is not an installed package; no kernel cleanup", running);
            return;
        }

        var newest = kernels.OrderByDescending(kernel => kernel, Comparer<string>.Create(MaintenanceDebResolver.Compare)).First();
        var stale = kernels.Where(kernel => kernel != running && kernel != newest).ToList();
        if (stale.Count == 0) return;

        logger.LogInformation("Removing old kernels: {Kernels}", string.Join(", ", stale));
        var purge = await runner.RunAsync(["apt-get", "purge", "-y", .. stale], cancellationToken);
        if (!purge.Succeeded)
        {
            logger.LogWarning("Kernel cleanup failed ({ExitCode}): {StdErr}", purge.ExitCode, purge.StdErr);
        }
    }
}
