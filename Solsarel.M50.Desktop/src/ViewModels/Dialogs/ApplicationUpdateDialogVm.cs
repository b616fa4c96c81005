/*
 * Drives a modal update dialog through three states: confirmation, in progress and complete.
 * OnActivatedAsync picks the starting state from the two public inputs, LocalPackagePath and
 * UpdateDescription, which must be set before activation; a local package skips confirmation and
 * installs at once. Install runs download, verification, a pre-update backup and installation in
 * that order, and reports each step through the observable status properties. After every state
 * change, UpdateButtonVisibility recomputes the button flags, and the Restart, Close, Retry and
 * Ignore commands act on whichever outcome was reached.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Core.Updates;
using Solsarel.M50.Desktop.Backups;
using Solsarel.Gui.Avalonia.SingleWindowApplication;
using Microsoft.Extensions.Logging;

namespace Solsarel.M50.Desktop.ViewModels.Dialogs;

public partial class ApplicationUpdateDialogVm : DialogViewModelBase
{
    private readonly IUpdateManager _updateManager;
    private readonly IApplicationControl _applicationControl;
    private readonly IAutoBackupService _autoBackupService;
    private readonly IDialogService _dialogService;
    private readonly ILogger<ApplicationUpdateDialogVm> _logger;
    private readonly IFileService _fileService;
    /// <summary>
    /// Bound to the application control's restart method once, in the constructor, so Restart only
    /// invokes this stored delegate.
    /// </summary>
    private readonly Action _restartAction;

    [ObservableProperty] 
    private ApplicationUpdateState _currentState;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private string _statusDetail = string.Empty;

    [ObservableProperty]
    private bool _isIndeterminate = true;

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private bool _updateSucceeded;

    [ObservableProperty]
    private bool _showInstallButton;

    [ObservableProperty]
    private bool _showNotNowButton;

    [ObservableProperty]
    private bool _showIgnoreButton;

    [ObservableProperty]
    private bool _showRestartButton;

    [ObservableProperty]
    private bool _showCloseButton;

    [ObservableProperty]
    private bool _showRetryButton;

    [ObservableProperty]
    private bool _showFailureButtons;

    [ObservableProperty]
    private bool _showSuccessButtons;

    /// <summary>
    /// Set only while DownloadUpdate is awaited; the progress callback checks it so that reports
    /// delivered after the download finished do not overwrite later status text.
    /// </summary>
    private bool _downloadInProgress;

    /// <summary>
    /// Metadata of the offered update; when it is null and no local package is set, the dialog
    /// opens straight into the failed complete state.
    /// </summary>
    public UpdateDescription? UpdateDescription { get; set; }

    /// <summary>
    /// When non-blank, this takes precedence over UpdateDescription: download and verification are
    /// skipped and this file is installed directly.
    /// </summary>
    public string? LocalPackagePath { get; set; }

    public ApplicationUpdateDialogVm(
        IUpdateManager updateManager,
        IApplicationControl applicationControl,
        IAutoBackupService autoBackupService,
        IDialogService dialogService,
        ILogger<ApplicationUpdateDialogVm> logger,
        IFileService fileService)
    {
        _updateManager = updateManager;
        _applicationControl = applicationControl;
        _autoBackupService = autoBackupService;
        _dialogService = dialogService;
        _logger = logger;
        _fileService = fileService;
        _restartAction = applicationControl.ProgramRestart;
    }

    public override async Task OnActivatedAsync()
    {
        _logger.LogDebug("OnActivatedAsync called");

        // A local package bypasses confirmation entirely, so the Install, Not Now and Ignore
        // buttons are never shown for it.
        if (!string.IsNullOrWhiteSpace(LocalPackagePath))
        {
            var fileName = System.IO.Path.GetFileName(LocalPackagePath);
            _logger.LogInformation("Starting install from local package {PackageName}", fileName);
            CurrentState = ApplicationUpdateState.InProgress;
            StatusMessage = "Installing Update";
            StatusDetail = string.Empty;
            IsIndeterminate = true;
            UpdateButtonVisibility();
            await Install();
            return;
        }

        // With neither input, the dialog shows Close and Retry; Retry then reaches Install, which
        // returns immediately because both inputs are still missing.
        if (UpdateDescription == null)
        {
            StatusMessage = "Error: No update information available.";
            StatusDetail = "Please try again later.";
            CurrentState = ApplicationUpdateState.Complete;
            UpdateSucceeded = false;
            UpdateButtonVisibility();
            return;
        }

        CurrentState = ApplicationUpdateState.Confirmation;
        StatusMessage = $"Application Version {UpdateDescription.Version} Available";
        // An empty or null description falls back to the generic prompt, while whitespace-only
        // text is shown as it is.
        StatusDetail = string.IsNullOrEmpty(UpdateDescription.Description) ?
            "A new version of the application is available. Would you like to install it now?" :
            UpdateDescription.Description;
        UpdateButtonVisibility();
    }

    /// <summary>
    /// The flags are plain properties, not derived bindings, so every path that changes
    /// CurrentState or UpdateSucceeded must call this afterwards. Close, Retry and the failure
    /// group share one condition, and Restart and the success group share another.
    /// </summary>
    private void UpdateButtonVisibility()
    {
        ShowInstallButton = CurrentState == ApplicationUpdateState.Confirmation;
        ShowNotNowButton = CurrentState == ApplicationUpdateState.Confirmation;
        // Ignoring records a version number from UpdateDescription, which a local package install
        // does not supply.
        ShowIgnoreButton = CurrentState == ApplicationUpdateState.Confirmation && string.IsNullOrWhiteSpace(LocalPackagePath);
        ShowRestartButton = CurrentState == ApplicationUpdateState.Complete && UpdateSucceeded;
        ShowCloseButton = CurrentState == ApplicationUpdateState.Complete && !UpdateSucceeded;
        ShowRetryButton = CurrentState == ApplicationUpdateState.Complete && !UpdateSucceeded;
        ShowFailureButtons = CurrentState == ApplicationUpdateState.Complete && !UpdateSucceeded;
        ShowSuccessButtons = CurrentState == ApplicationUpdateState.Complete && UpdateSucceeded;
    }

    [RelayCommand]
    private async Task Install()
    {
        // Guards against Retry after the no-information error; past this point either a
        // description or a local path exists.
        if (UpdateDescription == null && string.IsNullOrWhiteSpace(LocalPackagePath))
            return;

        if (UpdateDescription != null)
            _logger.LogInformation("User chose to install update {Version}", UpdateDescription.Version);
        else
            _logger.LogInformation("User chose to install update from local package {PackagePath}", LocalPackagePath);
        // Marked before any download or install work begins, whether the run later succeeds or
        // fails.
        _updateManager.SetApplicationUpdateInProgress();
        CurrentState = ApplicationUpdateState.InProgress;

        if (string.IsNullOrWhiteSpace(LocalPackagePath))
        {
            StatusMessage = "Downloading Update";
            StatusDetail = "Please wait while the update is being downloaded...";
            IsIndeterminate = false;
            Progress = 0;
            _downloadInProgress = true;
        }
        else
        {
            StatusMessage = "Installing Update";
            StatusDetail = string.Empty;
            IsIndeterminate = true;
        }

        UpdateButtonVisibility();

        var installPath = LocalPackagePath;

        if (string.IsNullOrWhiteSpace(LocalPackagePath))
        {
            // Progress<T> posts each report through the context captured at construction, so a
            // report can arrive after DownloadUpdate has returned; the flag drops those. A report
            // of 0.42 sets Progress to 42 and the detail to roughly "Downloading... 42%",
            // depending on culture.
            var progress = new Progress<double>(p =>
            {
                if (!_downloadInProgress)
                    return;

                Progress = p * 100;
                StatusDetail = $"Downloading... {p:P0}";
            });

            // The null-forgiving operator holds because the guard above leaves UpdateDescription
            // non-null whenever LocalPackagePath is blank. A null result means the download
            // failed.
            var downloadedPath = await _updateManager.DownloadUpdate(UpdateDescription!, progress);
            _downloadInProgress = false;

            if (downloadedPath == null)
            {
                StatusMessage = "Download Failed";
                StatusDetail = "The update could not be downloaded. Please check your network connection and try again.";
                CurrentState = ApplicationUpdateState.Complete;
                UpdateSucceeded = false;
                UpdateButtonVisibility();
                return;
            }

            StatusMessage = "Verifying Update";
            StatusDetail = string.Empty;
            IsIndeterminate = true;
            // The downloaded file is checked against the description before any backup or
            // installation is attempted; a failure ends the run with Retry available.
            if (!_updateManager.VerifyUpdate(downloadedPath, UpdateDescription!))
            {
                StatusMessage = "Verification Failed";
                StatusDetail = "The update package verification failed (SHA256 or size mismatch). Please try again.";
                CurrentState = ApplicationUpdateState.Complete;
                UpdateSucceeded = false;
                UpdateButtonVisibility();
                return;
            }

            StatusMessage = "Installing Update";
            StatusDetail = string.Empty;
            installPath = downloadedPath;
        }

        StatusMessage = "Creating Backup";
        StatusDetail = "Backing up current data before installing the update...";
        IsIndeterminate = true;

        // A backup failure does not stop the update by itself; the user decides, and any answer
        // other than Cancel continues to installation.
        try
        {
            await _autoBackupService.CreateBackupAsync("PreAppUpdate");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Pre-update auto-backup failed");
            var continueUpdate = await _dialogService.ShowMessage(
                "Backup Failed",
                $"The pre-update backup could not be created:\r\n\r\n{_fileService.Problem(ex)}\r\n\r\nContinue with the update anyway?",
                "Okay",
                "Cancel");
            if (continueUpdate == MessageBoxDialogResult.Cancel)
            {
                StatusMessage = "Update Cancelled";
                StatusDetail = "The update was cancelled because the pre-update backup failed.";
                CurrentState = ApplicationUpdateState.Complete;
                UpdateSucceeded = false;
                UpdateButtonVisibility();
                return;
            }
        }

        StatusMessage = "Installing Update";
        StatusDetail = string.Empty;
        // installPath is either the local package or the verified download.
        var success = await _updateManager.InstallUpdate(installPath);

        CurrentState = ApplicationUpdateState.Complete;
        UpdateSucceeded = success;

        if (success)
        {
            StatusMessage = "Update Installed Successfully";
            StatusDetail = "The update has been installed. You must restart the application now to complete the update.";
        }
        else
        {
            StatusMessage = "Installation Failed";
            StatusDetail = "The update could not be installed. Please try again or contact technical support.";
        }

        UpdateButtonVisibility();
    }

    [RelayCommand]
    private void NotNow()
    {
        _logger.LogInformation("User chose to defer update");
        CloseDialog();
    }

    [RelayCommand]
    private async Task Ignore()
    {
        if (UpdateDescription == null)
            return;

        _logger.LogInformation("User chose to ignore version {Version}", UpdateDescription.Version);
        await _updateManager.IgnoreVersion(UpdateDescription.Version);
        CloseDialog();
    }

    [RelayCommand]
    private void Restart()
    {
        _logger.LogInformation("User chose to restart after update");
        // Nothing else happens here; the dialog stays open and its state is unchanged.
        _restartAction.Invoke();
    }

    [RelayCommand]
    private void Close()
    {
        _logger.LogInformation("User closed update dialog after failure");
        CloseDialog();
    }

    /// <summary>
    /// Runs the whole Install sequence again, including a fresh download and a new backup, not just
    /// the step that failed.
    /// </summary>
    [RelayCommand]
    private async Task Retry()
    {
        _logger.LogInformation("User chose to retry update");
        await Install();
    }
}
