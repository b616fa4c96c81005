using Solsarel.Core.Updates.Maintenance;

namespace Solsarel.Core.Updates;

/// <summary>
/// Application updates from the update server, system updates (maintenance tasks and the drive
/// firmware), and the flags that keep the two from running at once.
/// </summary>
public interface IUpdateManager
{
    event EventHandler? ApplicationUpdateStateChanged;
    event EventHandler? SystemUpdateStateChanged;

    DateTime LastCheckedForUpdates { get; }

    bool IsApplicationUpdateInProgress();
    bool IsSystemUpdateInProgress();
    bool IsAnyCriticalOperationInProgress();

    /// <summary>
    /// Throws InvalidOperationException while a system update runs.
    /// </summary>
    void SetApplicationUpdateInProgress();

    /// <summary>
    /// Throws InvalidOperationException when set while an application update runs.
    /// </summary>
    void SetSystemUpdateInProgress(bool inProgress);

    Task<PendingWorkPlan> PlanSystemUpdateAsync(CancellationToken cancellationToken = default);

    Task<SystemUpdatePassResult> ExecuteSystemUpdatePlanAsync(
        PendingWorkPlan plan,
        IProgress<int>? firmwareProgress = null,
        IProgress<string>? statusReporter = null,
        CancellationToken cancellationToken = default);

    Task WaitForCriticalOperationsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The newest update that is not ignored, or null.
    /// </summary>
    Task<UpdateDescription?> CheckForUpdates();

    /// <summary>
    /// The downloaded package's path, or null when the download failed.
    /// </summary>
    Task<string?> DownloadUpdate(UpdateDescription description, IProgress<double>? progress = null);

    bool VerifyUpdate(string filePath, UpdateDescription description);

    Task<bool> InstallUpdate(string packagePath);

    bool CanProcessUpdate();

    Task ProcessUpdate(UpdateDescription description, Action restartAction);

    Task IgnoreVersion(string version);

    Task ClearIgnoredVersions();

    Task<FirmwareUpdateResult> UpdateFirmwareAsync(
        string firmwareFilePath,
        IProgress<int>? progress = null,
        IProgress<string>? statusMessage = null);
}
