using Microsoft.Extensions.Logging;

namespace Solsarel.Core.Updates.Maintenance;

/// <summary>
/// Installs the bundled boot splash theme package, whose installation makes it plymouth's default
/// theme; the splash lives in the initramfs, so it shows from the next boot on. A machine without
/// plymouth takes nothing.
/// </summary>
public class PlymouthThemeMaintenanceTask(
    IPrivilegedCommandRunner runner,
    ILogger<PlymouthThemeMaintenanceTask> logger,
    string? assetDirectory = null,
    string? plymouthThemesDirectory = null)
    : BundledDebMaintenanceTask(runner, logger, "plymouth-theme",
        assetDirectory ?? Path.Combine(AppContext.BaseDirectory, "maintenance/plymouth-theme"))
{
    protected override bool HasTarget => Directory.Exists(plymouthThemesDirectory ?? "/usr/share/plymouth/themes");
}
