/*
 * Simulates the application update flow so the update dialogs can be exercised without a server or
 * a real package. CheckForUpdates returns a fixed fake description. ProcessUpdate first checks
 * update state, firmware and ignored versions, then shows a dialog and runs DownloadUpdate,
 * VerifyUpdate and InstallUpdate, whose outcomes come from the Simulate switches. Two flags
 * guarded by _updateLock track application and system (firmware) updates and raise the matching
 * state-changed event on each write. Ignored versions persist through the UpdateConfig section of
 * ApplicationSettings, while system-update planning and execution do nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Solsarel.Core.Configuration;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Core.Updates.Maintenance;
using Microsoft.Extensions.Logging;

namespace Solsarel.Core.Updates;

/// <summary>
/// Debug update manager for testing the update GUI flow with configurable behaviors
/// </summary>
public class DebugUpdateManager : IUpdateManager
{
    /// <summary>
    /// Source of the UpdateConfig section, which is read for the last-check time and the
    /// ignored-version list and saved after that list changes.
    /// </summary>
    private readonly ApplicationSettings _applicationSettings;
    private readonly IApplicationVersion _applicationVersion;
    private readonly HttpClient _httpClient;
    private readonly IFileService _fileService;
    private readonly IFileSystemPathProvider _pathProvider;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Optional. When null, the firmware requirement is not checked and UpdateFirmwareAsync returns
    /// a failure result instead of updating.
    /// </summary>
    private readonly IFirmwareUpdateService? _firmwareUpdateService;
    private readonly ILogger<DebugUpdateManager> _logger;

    /// <summary>
    /// Read and written under _updateLock. The Set methods refuse to raise one of these flags while
    /// the other is true.
    /// </summary>
    private bool _applicationUpdateInProgress = false;
    private bool _systemUpdateInProgress = false;

    /// <summary>
    /// When set and a firmware service exists, CanProcessUpdate and ProcessUpdate stop unless the
    /// service reports the current firmware valid against this version.
    /// </summary>
    public string? RequiredFirmwareVersion { get; set; }

    /// <summary>
    /// Raised outside _updateLock after each flag write. The event carries no state, so handlers
    /// read it back through the Is methods.
    /// </summary>
    public event EventHandler? ApplicationUpdateStateChanged;
    public event EventHandler? SystemUpdateStateChanged;

    public required string UpdateServerUrl { get; init; }
    public required string UpdateServerRootPath { get; init; }
    /// <summary>
    /// Copied into each fake description returned by CheckForUpdates.
    /// </summary>
    public required string ApplicationId { get; init; }
    public string? RequiredFirmwareFilePath { get; set; }
    public required string DistributionFileName { get; init; }

    // Debug configuration properties
    /// <summary>
    /// Simulate download failure
    /// </summary>
    public bool SimulateDownloadFailure { get; set; } = false;

    /// <summary>
    /// Simulate verification failure
    /// </summary>
    public bool SimulateVerificationFailure { get; set; } = false;

    /// <summary>
    /// Simulate install failure
    /// </summary>
    public bool SimulateInstallFailure { get; set; } = false;

    /// <summary>
    /// Force an update to be available (for testing even when no update exists)
    /// </summary>
    public bool ForceUpdateAvailable { get; set; } = true;

    /// <summary>
    /// Guards both in-progress flags; every read and write of them in this class happens inside a
    /// lock on this object.
    /// </summary>
    private readonly object _updateLock = new();

    /// <summary>
    /// Only stores the collaborators, so the required init properties must still be supplied in an
    /// object initializer with this call.
    /// </summary>
    public DebugUpdateManager(
        ApplicationSettings applicationSettings,
        IApplicationVersion applicationVersion,
        HttpClient httpClient,
        IFileService fileService,
        IFileSystemPathProvider pathProvider,
        IDialogService dialogService,
        ILogger<DebugUpdateManager> logger,
        IFirmwareUpdateService? firmwareUpdateService = null)
    {
        _applicationSettings = applicationSettings;
        _applicationVersion = applicationVersion;
        _httpClient = httpClient;
        _fileService = fileService;
        _pathProvider = pathProvider;
        _dialogService = dialogService;
        _logger = logger;
        _firmwareUpdateService = firmwareUpdateService;
    }

    public DateTime LastCheckedForUpdates
    {
        get
        {
            var updateConfig = _applicationSettings.Get<UpdateConfig>();
            // Falls back to DateTime.MinValue when no UpdateConfig is stored, so callers see a
            // time earlier than any real check.
            return updateConfig?.LastChecked ?? DateTime.MinValue;
        }
    }

    /// <summary>
    /// Simulated download delay in milliseconds
    /// </summary>
    public int SimulatedDownloadDelayMs { get; set; } = 2000;

    public bool IsApplicationUpdateInProgress()
    {
        lock (_updateLock)
        {
            return _applicationUpdateInProgress;
        }
    }

    public bool IsSystemUpdateInProgress()
    {
        lock (_updateLock)
        {
            return _systemUpdateInProgress;
        }
    }

    /// <summary>
    /// Reports only the system-update flag, so an application update in progress does not count
    /// here.
    /// </summary>
    public bool IsAnyCriticalOperationInProgress()
    {
        lock (_updateLock)
        {
            return _systemUpdateInProgress;
        }
    }

    public void SetApplicationUpdateInProgress()
    {
        lock (_updateLock)
        {
            // Throws rather than waits when a system update is running, so callers must handle
            // InvalidOperationException. The event is raised even when the flag was already true.
            if (_systemUpdateInProgress)
            {
                throw new InvalidOperationException("Cannot start application update while system update is in progress");
            }
            _applicationUpdateInProgress = true;
        }
        
        ApplicationUpdateStateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetSystemUpdateInProgress(bool inProgress)
    {
        lock (_updateLock)
        {
            // Only starting is blocked by a running application update. Clearing with false always
            // succeeds and still raises the event, even when the flag was already false.
            if (inProgress && _applicationUpdateInProgress)
            {
                throw new InvalidOperationException("Cannot start system update while application update is in progress");
            }
            _systemUpdateInProgress = inProgress;
        }
        
        SystemUpdateStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public Task<PendingWorkPlan> PlanSystemUpdateAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("[DEBUG] PlanSystemUpdateAsync - empty plan in debug mode");
        // Debug mode plans no system work, so ExecuteSystemUpdatePlanAsync receives an empty plan.
        return Task.FromResult(PendingWorkPlan.Empty);
    }

    /// <inheritdoc />
    public Task<SystemUpdatePassResult> ExecuteSystemUpdatePlanAsync(
        PendingWorkPlan plan,
        IProgress<int>? firmwareProgress = null,
        IProgress<string>? statusReporter = null,
        CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("[DEBUG] ExecuteSystemUpdatePlanAsync - no-op in debug mode");
        // Reports success with no reboot request, whatever plan is passed in.
        return Task.FromResult(new SystemUpdatePassResult(true, RebootRequest.None));
    }

    public Task WaitForCriticalOperationsAsync(CancellationToken cancellationToken = default)
    {
        // In debug mode, operations complete immediately
        return Task.CompletedTask;
    }

    /// <summary>
    /// With ForceUpdateAvailable off it reports no update. Otherwise, after a 100 ms delay, each
    /// call builds a new description with the same version, so ignoring that version suppresses it
    /// in ProcessUpdate.
    /// </summary>
    public async Task<UpdateDescription?> CheckForUpdates()
    {
        // Return null if user disabled force update
        if (!ForceUpdateAvailable)
        {
            return null;
        }

        // Simulate network delay
        await Task.Delay(100);

        // Always return a fake debug update
        return new UpdateDescription
        {
            ApplicationId = ApplicationId,
            Description = "Fake Debug Update",
            Version = "99.99.99", // Future version to ensure it's newer than current
            FileName = "fake_debug_update.deb",
            Size = 1024000, // 1MB fake size
            SHA256 = "fakehash123456789abcdef"
        };
    }

    public async Task<string?> DownloadUpdate(UpdateDescription description, IProgress<double>? progress = null)
    {
        
        // Simulate download with progress
        for (int i = 0; i <= 100; i += 10)
        {
            // The loop reports 0.0, 0.1 up to 1.0, eleven steps each waiting
            // SimulatedDownloadDelayMs / 10 in integer division. With the default 2000 that is 11
            // × 200 = 2200 ms, and a setting below 10 waits 0 ms per step.
            await Task.Delay(SimulatedDownloadDelayMs / 10);
            progress?.Report(i / 100.0);
        }

        // Failure is decided only after the full progress run, so a failed download takes as long
        // as a successful one.
        if (SimulateDownloadFailure)
        {
            return null;
        }

        // Only a path under the temp directory is built; nothing is written there, and
        // VerifyUpdate and InstallUpdate never open it.
        return Path.Combine(Path.GetTempPath(), "fake_debug_update.deb");
    }

    public bool VerifyUpdate(string filePath, UpdateDescription description)
    {
        // The file and the description are ignored; the result depends only on
        // SimulateVerificationFailure.
        return !SimulateVerificationFailure;
    }

    public Task<bool> InstallUpdate(string packagePath)
    {
        return Task.FromResult(!SimulateInstallFailure);
    }

    /// <summary>
    /// Applies the same two gates as the start of ProcessUpdate, system update first and then
    /// firmware, logging the reason at debug level.
    /// </summary>
    public bool CanProcessUpdate()
    {
        // Check if system update is in progress
        if (IsSystemUpdateInProgress())
        {
            _logger.LogDebug("[DEBUG] CanProcessUpdate: false - system update in progress");
            return false;
        }

        // Check firmware version requirement if specified
        if (RequiredFirmwareVersion != null && _firmwareUpdateService != null)
        {
            // The firmware check runs only when both a required version and a service are present;
            // if either is null, the check is skipped.
            if (!_firmwareUpdateService.IsFirmwareValid(RequiredFirmwareVersion))
            {
                var currentVersion = _firmwareUpdateService.GetCurrentFirmwareVersion();
                _logger.LogDebug(
                    "[DEBUG] CanProcessUpdate: false - firmware version {CurrentVersion} doesn't meet minimum required {RequiredVersion}",
                    currentVersion, RequiredFirmwareVersion);
                return false;
            }
        }

        return true;
    }

    public async Task ProcessUpdate(UpdateDescription description, Action restartAction)
    {
        
        // These gates match CanProcessUpdate. Each failure returns with an information log and
        // shows no dialog.
        if (IsSystemUpdateInProgress())
        {
            _logger.LogInformation("Skipping application update - system update in progress");
            return;
        }
        
        // Check firmware version requirement if specified
        if (RequiredFirmwareVersion != null && _firmwareUpdateService != null)
        {
            if (!_firmwareUpdateService.IsFirmwareValid(RequiredFirmwareVersion))
            {
                var currentVersion = _firmwareUpdateService.GetCurrentFirmwareVersion();
                _logger.LogInformation(
                    "Skipping application update - firmware version {CurrentVersion} doesn't meet minimum required {RequiredVersion}",
                    currentVersion, RequiredFirmwareVersion);
                return;
            }
        }
        
        // With no stored UpdateConfig, or a version added through IgnoreVersion, the method
        // returns before any dialog is shown.
        var updateConfig = _applicationSettings.Get<UpdateConfig>();
        if (updateConfig == null)
            return;

        if (updateConfig.IgnoredVersions.Contains(description.Version))
            return;

        // Always show the update dialog for testing
        var question = "[DEBUG] Application Version " + description.Version + " is available." +
                      Environment.NewLine +
                      "This is a SIMULATED update for testing purposes." + Environment.NewLine + Environment.NewLine +
                      "Do you want to test the install flow?";

        var result = await _dialogService.ShowMessage("Debug: Fake Update Available",
            question, "Test Install", "Cancel", true);

        // Any other dialog result leaves the flags untouched and ends the method.
        if (result == MessageBoxDialogResult.Okay)
        {
            // Set update in progress
            lock (_updateLock)
            {
                // Set directly under the lock, without the system-update check that
                // SetApplicationUpdateInProgress performs.
                _applicationUpdateInProgress = true;
            }
            ApplicationUpdateStateChanged?.Invoke(this, EventArgs.Empty);

            // The finally block clears the flag and raises the event on every exit, including the
            // early returns after a failed download or verification.
            try
            {
            // Simulate download
            var download = await DownloadUpdate(description);
            
            // A null path is how DownloadUpdate signals the simulated download failure.
            if (download == null)
            {
                await _dialogService.ShowMessage("Debug: Download Failed", 
                    "Simulated download failure.", "Okay", "Cancel", false);
                return;
            }

            // Simulate verification
            var verified = VerifyUpdate(download, description);
            if (!verified)
            {
                await _dialogService.ShowMessage("Debug: Verification Failed", 
                    "Simulated verification failure.", "Okay", "Cancel", false);
                return;
            }

            // Simulate install
            var installed = await InstallUpdate(download);
            // Success and failure both end with an informational dialog and nothing else.
            if (installed)
            {
                await _dialogService.ShowMessage("Debug: Install Complete", 
                    "Simulated install succeeded. In production, the app would restart now.", 
                    "Okay", "Cancel", false);
            }
            else
            {
                await _dialogService.ShowMessage("Debug: Install Failed", 
                    "Simulated install failure.", "Okay", "Cancel", false);
            }

            // Note: We don't actually restart in debug mode
            }
            finally
            {
                lock (_updateLock)
                {
                    _applicationUpdateInProgress = false;
                }
                ApplicationUpdateStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public async Task IgnoreVersion(string version)
    {
        var updateConfig = _applicationSettings.Get<UpdateConfig>();
        if (updateConfig == null)
            return;

        // Copies the array to a list so a new array can be assigned. A version already listed
        // leaves the config unchanged and skips the save. Example: ["1.0"] plus "2.0" becomes
        // ["1.0", "2.0"].
        var ignoredList = updateConfig.IgnoredVersions.ToList();
        if (!ignoredList.Contains(version))
        {
            ignoredList.Add(version);
            updateConfig.IgnoredVersions = ignoredList.ToArray();
            try
            {
                // A failed save is logged, not thrown, and the assignment above is not undone.
                await _applicationSettings.SaveSettingsAsync();
                _logger.LogInformation("[DEBUG] Version {Version} added to ignored versions list", version);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[DEBUG] Failed to save application settings after ignoring update version {Version}", version);
            }
        }
    }

    public async Task ClearIgnoredVersions()
    {
        var updateConfig = _applicationSettings.Get<UpdateConfig>();
        if (updateConfig == null)
            return;

        // Skips the assignment and the save when the list is already empty.
        if (updateConfig.IgnoredVersions.Length > 0)
        {
            updateConfig.IgnoredVersions = Array.Empty<string>();
            try
            {
                await _applicationSettings.SaveSettingsAsync();
                _logger.LogInformation("[DEBUG] Cleared all ignored versions");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[DEBUG] Failed to save application settings after clearing ignored versions");
            }
        }
    }

    /// <summary>
    /// Update firmware if a firmware update service is available and firmware file exists
    /// </summary>
    /// <param name="firmwareFilePath">Path to the firmware file</param>
    /// <param name="progress">Optional progress reporting</param>
    /// <param name="statusMessage">Optional status message reporting</param>
    /// <returns>FirmwareUpdateResult with update status</returns>
    public async Task<FirmwareUpdateResult> UpdateFirmwareAsync(
        string firmwareFilePath,
        IProgress<int>? progress = null,
        IProgress<string>? statusMessage = null)
    {
        // Without a firmware service, returns a failure result instead of throwing.
        if (_firmwareUpdateService == null)
        {
            return new FirmwareUpdateResult { Success = false, ErrorMessage = "Firmware update service not available" };
        }

        try
        {
            // Throws while an application update is in progress. The exception becomes a failure
            // result carrying its message, and the flag is left as it was.
            SetSystemUpdateInProgress(true);
        }
        catch (InvalidOperationException ex)
        {
            return new FirmwareUpdateResult { Success = false, ErrorMessage = ex.Message };
        }

        // The finally block clears the system flag even if the service throws, and the exception
        // then reaches the caller.
        try
        {
            return await _firmwareUpdateService.UpdateFirmwareAsync(firmwareFilePath, progress, statusMessage);
        }
        finally
        {
            SetSystemUpdateInProgress(false);
        }
    }
}
