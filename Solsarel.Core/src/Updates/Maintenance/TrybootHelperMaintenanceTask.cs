using Microsoft.Extensions.Logging;

namespace Solsarel.Core.Updates.Maintenance;

/// <summary>
/// Installs the bundled tryboot helper, a boot-time service that commits a kernel booted once with
/// tryboot. Only boards whose bootloader supports tryboot (it reports the flag in the device tree)
/// take it.
/// </summary>
public class TrybootHelperMaintenanceTask(
    IPrivilegedCommandRunner runner,
    ILogger<TrybootHelperMaintenanceTask> logger,
    string? assetDirectory = null,
    string? trybootFlagPath = null)
    : BundledDebMaintenanceTask(runner, logger, "tryboot-helper",
        assetDirectory ?? Path.Combine(AppContext.BaseDirectory, "maintenance/tryboot-helper"))
{
    protected override bool HasTarget => File.Exists(trybootFlagPath ?? "/proc/device-tree/chosen/bootloader/tryboot");
}
