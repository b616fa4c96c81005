/*
 * Carries a maintenance task's outcome and reboot request; a failure never asks for a restart.
 */
namespace Solsarel.Core.Updates.Maintenance;

public sealed record MaintenanceResult(bool Success, RebootRequest Reboot)
{
    public static MaintenanceResult Ok(RebootRequest reboot = RebootRequest.None) => new(true, reboot);

    public static MaintenanceResult Failure() => new(false, RebootRequest.None);
}
