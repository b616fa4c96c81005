using Solsarel.Core.Updates.Maintenance;

namespace Solsarel.Core.Updates;

/// <summary>
/// What a system update pass would do: the maintenance tasks that have work, and whether the
/// drive firmware needs updating.
/// </summary>
public sealed class PendingWorkPlan
{
    public static PendingWorkPlan Empty { get; } = new([], false);

    public PendingWorkPlan(IReadOnlyList<IMaintenanceTask> maintenanceTasks, bool firmwareUpdateNeeded)
    {
        MaintenanceTasks = maintenanceTasks;
        FirmwareUpdateNeeded = firmwareUpdateNeeded;
    }

    public IReadOnlyList<IMaintenanceTask> MaintenanceTasks { get; }
    public bool FirmwareUpdateNeeded { get; }

    public bool HasWork => MaintenanceTasks.Count > 0 || FirmwareUpdateNeeded;
}
