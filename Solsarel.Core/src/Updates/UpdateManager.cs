/*
 * Coordinates application updates and system updates. For application updates, CheckForUpdates
 * stores this application's server entries and picks a candidate; ProcessUpdate then asks the
 * user, runs DownloadUpdate, VerifyUpdate and InstallUpdate, and calls the restart action. For
 * system updates, PlanSystemUpdateAsync asks each maintenance task and the firmware service
 * whether they have work, and ExecuteSystemUpdatePlanAsync runs that plan while shutdown is
 * inhibited. Two in-progress flags guarded by one lock keep the two kinds of update from running
 * together. Each call that sets a flag raises the matching state event.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Solsarel.Core.Configuration;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Core.Updates.Maintenance;
using Microsoft.Extensions.Logging;

namespace Solsarel.Core.Updates;

/// <summary>
/// Application updates from the update server, whose distribution list (a JSON array of
/// UpdateDescription at UpdateServerUrl + UpdateServerRootPath + DistributionFileName) names the
/// packages beside it; system updates from the maintenance tasks and the drive firmware.
/// </summary>
public class UpdateManager : IUpdateManager
{
    private readonly ApplicationSettings _applicationSettings;
    private readonly IApplicationVersion _applicationVersion;
    private readonly HttpClient _httpClient;
    private readonly IFileService _fileService;
    private readonly IFileSystemPathProvider _pathProvider;
    private readonly IDialogService _dialogService;
    private readonly IReadOnlyList<IMaintenanceTask> _maintenanceTasks;
    private readonly IShutdownInhibitor _shutdownInhibitor;
    private readonly ILogger<UpdateManager> _logger;
    private readonly IFirmwareUpdateService _firmwareUpdateService;
    private readonly IPackageInstallCoordinator _packageInstallCoordinator;

    /// <summary>
    /// Both flags are read and written under _updateLock, as in DebugUpdateManager.
    /// </summary>
    private bool _applicationUpdateInProgress;
    private bool _systemUpdateInProgress;
    private readonly object _updateLock = new();

    /// <summary>
    /// Case-insensitive matching lets the distribution list spell property names in either casing,
    /// such as "version" or "Version".
    /// </summary>
    private static readonly JsonSerializerOptions DistributionJsonOptions = new() { PropertyNameCaseInsensitive = true };

    public event EventHandler? ApplicationUpdateStateChanged;
    public event EventHandler? SystemUpdateStateChanged;

    public required string UpdateServerUrl { get; init; }
    public required string UpdateServerRootPath { get; init; }
    public required string ApplicationId { get; init; }
    public required string DistributionFileName { get; init; }
    /// <summary>
    /// While this is null, no firmware step is planned and CanProcessUpdate skips its firmware
    /// check.
    /// </summary>
    public string? RequiredFirmwareVersion { get; set; }
    /// <summary>
    /// Planning checks this path with File.Exists, so a null or missing path means no firmware step
    /// is planned.
    /// </summary>
    public string? RequiredFirmwareFilePath { get; set; }

    /// <summary>
    /// Where downloaded packages are kept until installed.
    /// </summary>
    public string DownloadDirectory { get; init; } = Path.Combine(Path.GetTempPath(), "m50-updates");

    public UpdateManager(
        ApplicationSettings applicationSettings,
        IApplicationVersion applicationVersion,
        HttpClient httpClient,
        IFileService fileService,
        IFileSystemPathProvider pathProvider,
        IDialogService dialogService,
        IEnumerable<IMaintenanceTask> maintenanceTasks,
        IShutdownInhibitor shutdownInhibitor,
        ILogger<UpdateManager> logger,
        IFirmwareUpdateService firmwareUpdateService,
        IPackageInstallCoordinator packageInstallCoordinator)
    {
        _applicationSettings = applicationSettings;
        _applicationVersion = applicationVersion;
        _httpClient = httpClient;
        _fileService = fileService;
        _pathProvider = pathProvider;
        _dialogService = dialogService;
        // Materialized once, so every plan walks the same tasks in the order the enumerable
        // produced them, and a lazy sequence is not re-evaluated on each pass.
        _maintenanceTasks = maintenanceTasks.ToList();
        _shutdownInhibitor = shutdownInhibitor;
        _logger = logger;
        _firmwareUpdateService = firmwareUpdateService;
        _packageInstallCoordinator = packageInstallCoordinator;
    }

    /// <summary>
    /// When no UpdateConfig is stored, this reports DateTime.MinValue.
    /// </summary>
    public DateTime LastCheckedForUpdates => _applicationSettings.Get<UpdateConfig>()?.LastChecked ?? DateTime.MinValue;

    public bool IsApplicationUpdateInProgress()
    {
        lock (_updateLock) return _applicationUpdateInProgress;
    }

    public bool IsSystemUpdateInProgress()
    {
        lock (_updateLock) return _systemUpdateInProgress;
    }

    /// <summary>
    /// As in DebugUpdateManager, only a system update counts.
    /// </summary>
    public bool IsAnyCriticalOperationInProgress() => IsSystemUpdateInProgress();

    /// <summary>
    /// The public entry can only set the flag; clearing it goes through the private
    /// SetApplicationUpdateFlag.
    /// </summary>
    public void SetApplicationUpdateInProgress() => SetApplicationUpdateFlag(true);

    private void SetApplicationUpdateFlag(bool inProgress)
    {
        // The check and the write happen under one lock, so two callers on different threads
        // cannot both pass the check and leave both flags set.
        lock (_updateLock)
        {
            if (inProgress && _systemUpdateInProgress)
            {
                throw new InvalidOperationException("Cannot start application update while system update is in progress");
            }
            _applicationUpdateInProgress = inProgress;
        }
        // The event is raised after the lock is released, so handlers run without holding it. It
        // fires on every call, even when the value did not change.
        ApplicationUpdateStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// When this throws, the flag is unchanged and no event fires. ExecuteSystemUpdatePlanAsync
    /// lets the exception propagate, while UpdateFirmwareAsync turns it into a failure result.
    /// </summary>
    public void SetSystemUpdateInProgress(bool inProgress)
    {
        lock (_updateLock)
        {
            if (inProgress && _applicationUpdateInProgress)
            {
                throw new InvalidOperationException("Cannot start system update while application update is in progress");
            }
            _systemUpdateInProgress = inProgress;
        }
        SystemUpdateStateChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task<PendingWorkPlan> PlanSystemUpdateAsync(CancellationToken cancellationToken = default)
    {
        var tasks = new List<IMaintenanceTask>();
        // Tasks are asked one after another, and the plan keeps their order, which is the order
        // ExecuteSystemUpdatePlanAsync later runs them in.
        foreach (var task in _maintenanceTasks)
        {
            if (await task.WouldDoWorkAsync(cancellationToken))
            {
                tasks.Add(task);
            }
        }

        // IsUpdateNeeded answers no while the drive is not Ready, so the firmware step is planned
        // only once the controller is connected. Without the firmware file there is nothing to install.
        var firmwareUpdateNeeded = RequiredFirmwareVersion != null && File.Exists(RequiredFirmwareFilePath)
                                   && _firmwareUpdateService.IsUpdateNeeded(RequiredFirmwareVersion);
        _logger.LogInformation("System update plan: tasks [{Tasks}], firmware {Firmware}",
            string.Join(", ", tasks.Select(t => t.Name)), firmwareUpdateNeeded);
        // A plan with nothing to do is always the shared Empty instance rather than a new object.
        return tasks.Count == 0 && !firmwareUpdateNeeded
            ? PendingWorkPlan.Empty
            : new PendingWorkPlan(tasks, firmwareUpdateNeeded);
    }

    /// <summary>
    /// Runs the tasks in order, then the firmware, with shutdown held off; stops at the first
    /// failure. A task that throws counts as failed.
    /// </summary>
    public async Task<SystemUpdatePassResult> ExecuteSystemUpdatePlanAsync(
        PendingWorkPlan plan,
        IProgress<int>? firmwareProgress = null,
        IProgress<string>? statusReporter = null,
        CancellationToken cancellationToken = default)
    {
        // This is set before the try, so if an application update is running, the exception
        // reaches the caller and the finally never clears a flag this call did not set.
        SetSystemUpdateInProgress(true);
        try
        {
            // The inhibitor is held across the tasks and the firmware step, and released when the
            // scope ends, including on early failure returns and on exceptions.
            await using var inhibitor = await _shutdownInhibitor.InhibitAsync("Installing system updates", cancellationToken);
            // Accumulated across tasks: if any task asks for a restart, the whole pass asks for
            // one.
            var reboot = RebootRequest.None;
            foreach (var task in plan.MaintenanceTasks)
            {
                statusReporter?.Report($"Updating {task.Name}…");
                MaintenanceResult result;
                try
                {
                    // OperationCanceledException is not caught, so a cancelled pass ends with an
                    // exception rather than with a failure result.
                    result = await task.TryRunAsync(cancellationToken);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    _logger.LogError(exception, "Maintenance task {Task} threw", task.Name);
                    result = MaintenanceResult.Failure();
                }

                if (!result.Success)
                {
                    statusReporter?.Report($"Updating {task.Name} failed.");
                    // The reboot gathered so far is still reported. For example, a kernel
                    // installed by an earlier task still asks for a restart when a later task
                    // fails.
                    return new SystemUpdatePassResult(false, reboot);
                }
                if (result.Reboot == RebootRequest.Reboot)
                {
                    reboot = RebootRequest.Reboot;
                }
            }

            // Reached only after every planned task has succeeded.
            if (plan.FirmwareUpdateNeeded)
            {
                statusReporter?.Report("Updating the controller firmware…");
                // Planning checked with File.Exists that this path exists. The cancellation token
                // is not passed to the firmware service.
                var firmware = await _firmwareUpdateService.UpdateFirmwareAsync(RequiredFirmwareFilePath!, firmwareProgress, statusReporter);
                if (!firmware.Success)
                {
                    statusReporter?.Report(firmware.ErrorMessage ?? "The firmware update failed.");
                    return new SystemUpdatePassResult(false, reboot);
                }
            }

            return new SystemUpdatePassResult(true, reboot);
        }
        finally
        {
            // Cleared in finally, so the flag and its event are reset after success, failure and
            // exceptions alike.
            SetSystemUpdateInProgress(false);
        }
    }

    public async Task WaitForCriticalOperationsAsync(CancellationToken cancellationToken = default)
    {
        // Polls every 100 ms instead of listening for the state event; cancelling the token ends
        // the wait with an exception from Task.Delay.
        while (IsAnyCriticalOperationInProgress())
        {
            await Task.Delay(100, cancellationToken);
        }
    }

    private Uri ServerUri(string fileName)
    {
        // Slashes are trimmed so the parts join with exactly one between them. For example, a
        // server URL ending in "/", root "/updates/" and file "list.json" give the server URL
        // followed by "updates/list.json". An empty or slash-only root is left out.
        var root = UpdateServerRootPath.Trim('/');
        return new Uri(UpdateServerUrl.TrimEnd('/') + "/" + (root.Length > 0 ? root + "/" : "") + fileName);
    }

    /// <summary>
    /// Reads the distribution list, keeps this application's entries in the UpdateConfig with the
    /// check time, and returns the newest entry newer than the running version that is not
    /// ignored. A server that cannot be reached or read gives null.
    /// </summary>
    public async Task<UpdateDescription?> CheckForUpdates()
    {
        UpdateDescription[] descriptions;
        try
        {
            // GetStringAsync also throws HttpRequestException for a non-success status, and a
            // timeout surfaces as TaskCanceledException; both are handled by the catch below.
            var json = await _httpClient.GetStringAsync(ServerUri(DistributionFileName));
            // A JSON literal null deserializes to null and is treated as an empty list.
            descriptions = JsonSerializer.Deserialize<UpdateDescription[]>(json, DistributionJsonOptions) ?? [];
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            _logger.LogWarning(exception, "Cannot read the distribution list from {Server}", UpdateServerUrl);
            return null;
        }

        // A missing config is created and handed to the settings first, so the check time and
        // entries are kept even on the very first check.
        var updateConfig = _applicationSettings.Get<UpdateConfig>();
        if (updateConfig == null)
        {
            updateConfig = new UpdateConfig();
            _applicationSettings.Update(updateConfig);
        }
        updateConfig.LastChecked = DateTime.Now;
        // Replaces the stored entries rather than merging with them. Application ids match
        // case-insensitively, so an empty list from the server clears what an earlier check
        // stored.
        updateConfig.AvailableUpdateDescriptions = descriptions
            .Where(d => string.Equals(d.ApplicationId, ApplicationId, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        try
        {
            // A failed save is only logged; the in-memory config keeps the new entries, and the
            // method still goes on to pick a candidate.
            await _applicationSettings.SaveSettingsAsync();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to save application settings after checking for updates");
        }

        // An unparsable running version gives null, but only after the entries have already been
        // stored.
        if (!Version.TryParse(_applicationVersion.ApplicationVersion, out var current))
        {
            _logger.LogWarning("Cannot compare against application version {Version}", _applicationVersion.ApplicationVersion);
            return null;
        }

        // Ignored versions match by exact string, and entries whose version does not parse are
        // dropped. Comparison uses System.Version, so with running 1.2 and entries 1.3, 1.10 and
        // an ignored 1.11, the result is 1.10.
        return updateConfig.AvailableUpdateDescriptions
            .Where(d => !updateConfig.IgnoredVersions.Contains(d.Version))
            .Select(d => (description: d, version: Version.TryParse(d.Version, out var v) ? v : null))
            .Where(x => x.version != null && x.version > current)
            .OrderByDescending(x => x.version)
            .Select(x => x.description)
            .FirstOrDefault();
    }

    /// <summary>
    /// Downloads the package named by the description from beside the distribution list. Progress
    /// is a fraction of the announced size. Returns null, with no partial file left, on failure.
    /// </summary>
    public async Task<string?> DownloadUpdate(UpdateDescription description, IProgress<double>? progress = null)
    {
        // This call is outside the try, so any exception it throws reaches the caller instead of
        // becoming a null result.
        _fileService.CreateDirectory(DownloadDirectory);
        // Only the last segment of FileName names the local file, while the full FileName builds
        // the server address. A second download with the same name overwrites the first.
        var target = Path.Combine(DownloadDirectory, Path.GetFileName(description.FileName));
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // rather than buffered in memory.
            using var response = await _httpClient.GetAsync(ServerUri(description.FileName), HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            // The Content-Length header takes precedence over the announced size. When neither is
            // positive, no progress is reported until the final 1.0.
            var total = response.Content.Headers.ContentLength ?? description.Size;
            await using var source = await response.Content.ReadAsStreamAsync();
            // The file is closed before the final report and the return, so the returned path
            // holds the complete download.
            await using (var file = File.Create(target))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read));
                    received += read;
                    // Clamped in case more bytes arrive than announced: 150 bytes of an announced
                    // 100 report 1.0, not 1.5.
                    if (total > 0) progress?.Report(Math.Min(1.0, (double)received / total));
                }
            }
            progress?.Report(1.0);
            return target;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException)
        {
            _logger.LogWarning(exception, "Download of update {Version} failed", description.Version);
            // Only network, timeout and IO errors reach here; the partial file is removed so no
            // truncated package stays at the target path.
            if (File.Exists(target)) File.Delete(target);
            return null;
        }
    }

    /// <summary>
    /// True only when the file has the announced size and SHA-256.
    /// </summary>
    public bool VerifyUpdate(string filePath, UpdateDescription description)
    {
        // The size is compared first because it is cheap, so a file of the wrong length is
        // rejected without hashing it.
        if (!File.Exists(filePath)) return false;
        var length = new FileInfo(filePath).Length;
        if (length != description.Size)
        {
            _logger.LogWarning("Update {File} has {Length} bytes, {Size} expected", filePath, length, description.Size);
            return false;
        }
        using var stream = File.OpenRead(filePath);
        // Convert.ToHexString produces uppercase hex, so the comparison below ignores case to
        // accept a lowercase announced hash.
        var hash = Convert.ToHexString(SHA256.HashData(stream));
        if (!string.Equals(hash, description.SHA256, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning("Update {File} has SHA-256 {Hash}, {Expected} expected", filePath, hash, description.SHA256);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Installs the package through the privileged install worker.
    /// </summary>
    public async Task<bool> InstallUpdate(string packagePath)
    {
        try
        {
            var status = new Progress<string?>(message => _logger.LogInformation("Application install: {Status}", message));
            await using var session = await _packageInstallCoordinator.OpenAsync(status);
            // The kernel task treats this state as success with a reboot request; an application
            // install is simply refused.
            if (session.RebootRequired)
            {
                _logger.LogWarning("Application install refused: the system must restart first");
                return false;
            }
            var install = await session.RunAsync(["dpkg", "-i", packagePath]);
            if (!install.Succeeded)
            {
                _logger.LogError("Application install failed ({ExitCode}): {StdErr}", install.ExitCode, install.StdErr);
                return false;
            }
            // CompleteAsync is reached only after dpkg succeeds; on refusal or failure the session
            // is disposed without it.
            await session.CompleteAsync();
            return true;
        }
        catch (PackageInstallException exception)
        {
            // Only PackageInstallException becomes false; other exceptions from opening or running
            // the session reach the caller.
            _logger.LogError(exception, "Application install failed");
            return false;
        }
    }

    /// <summary>
    /// The same checks as the start of ProcessUpdate, reported instead of acted on.
    /// </summary>
    public bool CanProcessUpdate()
    {
        if (IsSystemUpdateInProgress())
        {
            _logger.LogDebug("CanProcessUpdate: false - system update in progress");
            return false;
        }
        // When the firmware service reports the firmware as not valid for RequiredFirmwareVersion,
        // application updates are held back.
        if (RequiredFirmwareVersion != null && !_firmwareUpdateService.IsFirmwareValid(RequiredFirmwareVersion))
        {
            _logger.LogDebug("CanProcessUpdate: false - firmware version {CurrentVersion} doesn't meet minimum required {RequiredVersion}",
                _firmwareUpdateService.GetCurrentFirmwareVersion(), RequiredFirmwareVersion);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Asks, then downloads, verifies and installs the update and restarts through restartAction.
    /// Returns quietly when updates cannot be processed now or the version is ignored.
    /// </summary>
    public async Task ProcessUpdate(UpdateDescription description, Action restartAction)
    {
        if (!CanProcessUpdate()) return;
        var updateConfig = _applicationSettings.Get<UpdateConfig>();
        // Without a stored config, no version counts as ignored.
        if (updateConfig != null && updateConfig.IgnoredVersions.Contains(description.Version)) return;

        var question = "Application Version " + description.Version + " is available." + Environment.NewLine +
                       Environment.NewLine + "Do you want to install it now?";
        // Any answer other than Okay ends the call before either flag is touched.
        if (await _dialogService.ShowMessage("Update Available", question, "Install", "Cancel", true) != MessageBoxDialogResult.Okay)
            return;

        // Set only after the user agrees. This throws if a system update has started since
        // CanProcessUpdate ran, and the exception reaches the caller.
        SetApplicationUpdateInProgress();
        string? failure = null;
        // Each step runs only if the one before it succeeded, and the first failure chooses the
        // message shown.
        var download = await DownloadUpdate(description);
        if (download == null)
            failure = "The update could not be downloaded.";
        else if (!VerifyUpdate(download, description))
            failure = "The update package verification failed (SHA256 or size mismatch).";
        else if (!await InstallUpdate(download))
            failure = "The update could not be installed.";

        if (failure != null)
        {
            // Cleared through the private setter, because the public one can only set the flag.
            SetApplicationUpdateFlag(false);
            await _dialogService.ShowMessage("Update Failed", failure, "Okay", "Cancel", false);
            return;
        }
        // On success, the flag is still set when restartAction runs, so the application update
        // still counts as in progress.
        restartAction();
    }

    public async Task IgnoreVersion(string version)
    {
        var updateConfig = _applicationSettings.Get<UpdateConfig>();
        // Without a stored config, nothing is recorded, and a version already in the list is not
        // added twice.
        if (updateConfig == null || updateConfig.IgnoredVersions.Contains(version))
            return;
        // A new array replaces the old one, and the last entry is the newly ignored version.
        updateConfig.IgnoredVersions = [.. updateConfig.IgnoredVersions, version];
        try
        {
            // A failed save is only logged; the version stays ignored in memory.
            await _applicationSettings.SaveSettingsAsync();
            _logger.LogInformation("Version {Version} added to ignored versions list", version);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save application settings after ignoring update version {Version}", version);
        }
    }

    public async Task ClearIgnoredVersions()
    {
        var updateConfig = _applicationSettings.Get<UpdateConfig>();
        if (updateConfig == null || updateConfig.IgnoredVersions.Length == 0)
            return;
        // The stored list is replaced with an empty array.
        updateConfig.IgnoredVersions = [];
        try
        {
            await _applicationSettings.SaveSettingsAsync();
            _logger.LogInformation("Cleared all ignored versions");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save application settings after clearing ignored versions");
        }
    }

    /// <summary>
    /// As in DebugUpdateManager: refused as a failure result while an application update runs,
    /// and the system flag is cleared again whatever the firmware service does.
    /// </summary>
    public async Task<FirmwareUpdateResult> UpdateFirmwareAsync(
        string firmwareFilePath,
        IProgress<int>? progress = null,
        IProgress<string>? statusMessage = null)
    {
        try
        {
            // If an application update is running, the setter throws; its message is returned as a
            // failed result instead of being thrown.
            SetSystemUpdateInProgress(true);
        }
        catch (InvalidOperationException ex)
        {
            return new FirmwareUpdateResult { Success = false, ErrorMessage = ex.Message };
        }

        try
        {
            // The inhibitor is released when the try block ends, before the finally clears the
            // flag, so shutdown is allowed again before listeners hear the update ended.
            await using var inhibitor = await _shutdownInhibitor.InhibitAsync("Updating the controller firmware");
            return await _firmwareUpdateService.UpdateFirmwareAsync(firmwareFilePath, progress, statusMessage);
        }
        finally
        {
            SetSystemUpdateInProgress(false);
        }
    }
}
