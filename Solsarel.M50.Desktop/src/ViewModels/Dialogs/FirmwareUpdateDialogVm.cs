/*
 * View model for a dialog that runs a firmware update once, the first time it is activated, and
 * shows its progress and status through bound observable properties. OnActivatedAsync checks
 * FirmwareFilePath and calls PerformUpdateAsync, which drives the update manager and then calls
 * UpdateActionButtons to choose which buttons to show. The commands then restart the program,
 * retry the update, exit, or export the captured bus packets as JSON. FirmwareFilePath must be set
 * before activation, and log export works only when all optional services were injected.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Core.Updates;
using Solsarel.Gui.Avalonia.Files;
using Solsarel.Gui.Avalonia.SingleWindowApplication;
using Solsarel.Industrial.Bus.Serial;
using Microsoft.Extensions.Logging;

namespace Solsarel.M50.Desktop.ViewModels.Dialogs
{
    public partial class FirmwareUpdateDialogVm : DialogViewModelBase
    {
        private readonly IUpdateManager _updateManager;
        private readonly IApplicationControl _applicationControl;
        private readonly ILogger<FirmwareUpdateDialogVm> _logger;
        /// <summary>
        /// The remaining dependencies are optional. With any of them null the dialog still updates,
        /// but log export is hidden or refused.
        /// </summary>
        private readonly PacketCaptureService? _captureService;
        private readonly IDialogService? _dialogService;
        private readonly IFileService? _fileService;
        private readonly IFileSystemPathProvider? _pathProvider;
        private readonly IFactory<FileDialogVm>? _fileDialogVmFactory;

        [ObservableProperty]
        private int _progress;

        [ObservableProperty]
        private string _statusMessage = string.Empty;

        [ObservableProperty]
        private string _statusDetail = string.Empty;

        [ObservableProperty]
        private bool _isUpdateInProgress;

        [ObservableProperty]
        private bool _isUpdateComplete;

        [ObservableProperty]
        private bool _updateSucceeded;

        [ObservableProperty]
        private string _primaryButtonText = string.Empty;

        [ObservableProperty]
        private string _secondaryButtonText = string.Empty;

        [ObservableProperty]
        private bool _showPrimaryButton;

        [ObservableProperty]
        private bool _showSecondaryButton;

        [ObservableProperty]
        private bool _showExportButton;

        [ObservableProperty]
        private bool _showSuccessButtons;

        [ObservableProperty]
        private bool _showFailureButtons;

        /// <summary>
        /// Guards the activation path. Once set it is never cleared here, so later activations do
        /// nothing, even after an empty-path error.
        /// </summary>
        private bool _updateAttempted;

        /// <summary>
        /// Read at activation, on every retry and as metadata in the exported log. Null or empty
        /// gives the error state without calling the update manager.
        /// </summary>
        public string FirmwareFilePath { get; set; } = string.Empty;

        /// <summary>
        /// Only the first three arguments are required; the rest default to null and switch off log
        /// export.
        /// </summary>
        public FirmwareUpdateDialogVm(
            IUpdateManager updateManager,
            IApplicationControl applicationControl,
            ILogger<FirmwareUpdateDialogVm> logger,
            PacketCaptureService? captureService = null,
            IDialogService? dialogService = null,
            IFileService? fileService = null,
            IFileSystemPathProvider? pathProvider = null,
            IFactory<FileDialogVm>? fileDialogVmFactory = null)
        {
            _updateManager = updateManager;
            _applicationControl = applicationControl;
            _logger = logger;
            _captureService = captureService;
            _dialogService = dialogService;
            _fileService = fileService;
            _pathProvider = pathProvider;
            _fileDialogVmFactory = fileDialogVmFactory;
        }

        public override async Task OnActivatedAsync()
        {
            _logger.LogDebug("OnActivatedAsync called, IsActive: {IsActive}, UpdateAttempted: {UpdateAttempted}",
                IsActive, _updateAttempted);

            await base.OnActivatedAsync();

            // Perform update only once when dialog is first shown
            if (!_updateAttempted)
            {
                // Validate a firmware file path is specified
                if (string.IsNullOrEmpty(FirmwareFilePath))
                {
                    // Marks the attempt as complete and failed, so UpdateActionButtons shows the
                    // failure set: Retry, Exit and, if possible, Export.
                    StatusMessage = "Error: No firmware file specified.";
                    StatusDetail = "Please select a valid firmware file.";
                    IsUpdateComplete = true;
                    UpdateSucceeded = false;
                    _updateAttempted = true;
                    UpdateActionButtons();
                    return;
                }

                // Set before the long await, so an activation that arrives while the update is
                // running sees the flag and starts no second update.
                _updateAttempted = true;
                await PerformUpdateAsync();
            }
        }

        private async Task PerformUpdateAsync()
        {
            // Resets the visible state, so on a retry the buttons from the previous failure are
            // hidden while the new attempt runs.
            IsUpdateInProgress = true;
            IsUpdateComplete = false;
            ShowPrimaryButton = false;
            ShowSecondaryButton = false;
            ShowFailureButtons = false;
            ShowExportButton = false;
            Progress = 0;
            StatusMessage = "Updating Firmware - Please wait while the firmware is being updated.";
            StatusDetail = "Do not power off the machine.";

            // Progress<T> posts each report to the synchronization context captured here, so
            // reports from the update manager update the bound properties on that context.
            var progress = new Progress<int>(p => Progress = p);
            var statusProgress = new Progress<string>(status =>
            {
                StatusDetail = status;
            });

            // The packets of the update are captured so that a failed update's log can be exported.
            if (_captureService != null)
                _captureService.CaptureEnabled = true;
            // Capture is switched on before this call and is not switched off in this class. The
            // result's Success and ErrorMessage set the final state below.
            var result = await _updateManager.UpdateFirmwareAsync(FirmwareFilePath, progress, statusProgress);

            IsUpdateInProgress = false;
            IsUpdateComplete = true;
            UpdateSucceeded = result.Success;

            if (result.Success)
            {
                StatusMessage = "Update Complete - Firmware has been applied successfully.";
                StatusDetail = "The application must be restarted for changes to take effect.";
            }
            else
            {
                StatusMessage = "Update Failed - The firmware update could not be completed.";
                // A failed result with no message still gets a detail line rather than an empty
                // one.
                StatusDetail = result.ErrorMessage ?? "An unknown error occurred.";
            }

            _logger.LogDebug("Update complete. Success: {Success}, IsActive: {IsActive}",
                result.Success, IsActive);

            UpdateActionButtons();
        }

        private void UpdateActionButtons()
        {
            // After success this gives Restart with the success buttons and no secondary or export
            // button. After failure it gives Retry and Exit, plus Export when capture and dialog
            // services exist. During an update IsUpdateComplete is false, so all three flags are
            // false.
            ShowPrimaryButton = IsUpdateComplete;
            ShowSuccessButtons = IsUpdateComplete && UpdateSucceeded;
            ShowFailureButtons = IsUpdateComplete && !UpdateSucceeded;

            if (UpdateSucceeded)
            {
                PrimaryButtonText = "Restart";
                ShowSecondaryButton = false;
                ShowExportButton = false;
            }
            else
            {
                PrimaryButtonText = "Retry";
                SecondaryButtonText = "Exit";
                ShowSecondaryButton = true;
                // Only show export button if capture services are available
                ShowExportButton = _captureService != null && _dialogService != null;
            }

            _logger.LogDebug("UpdateActionButtons - ShowPrimary: {ShowPrimary}, ShowSecondary: {ShowSecondary}, ShowExport: {ShowExport}",
                ShowPrimaryButton, ShowSecondaryButton, ShowExportButton);
        }

        [RelayCommand]
        private async Task ExecutePrimaryAction()
        {
            _logger.LogDebug("ExecutePrimaryAction called, UpdateSucceeded: {UpdateSucceeded}", UpdateSucceeded);
            // The same button means Restart after success and Retry after failure. A retry calls
            // PerformUpdateAsync directly with the same FirmwareFilePath and ignores
            // _updateAttempted.
            if (UpdateSucceeded)
            {
                _applicationControl.ProgramRestart();
            }
            else
            {
                await PerformUpdateAsync();
            }
        }

        [RelayCommand]
        private void ExecuteSecondaryAction()
        {
            _logger.LogDebug("ExecuteSecondaryAction called - exiting application due to firmware update failure");
            // The status is changed before ProgramExit is called, so it is the last state set on
            // the dialog.
            StatusMessage = "Critical Error - Firmware update failed.";
            StatusDetail = "The application cannot continue without the required firmware. Please contact technical support for assistance.";
            _applicationControl.ProgramExit();
        }

        [RelayCommand]
        private async Task ExportLog()
        {
            // Checks all five services, while the button's visibility depends on only two. If any
            // is missing, a warning is logged and nothing is shown.
            if (_captureService == null || _dialogService == null || _fileService == null ||
                _pathProvider == null || _fileDialogVmFactory == null)
            {
                _logger.LogWarning("Cannot export log - required services not available");
                return;
            }

            try
            {
                // Get all available packets from the capture service memory
                var allTransactions = _captureService.GetTransactions();
                // Transactions, statistics and time are read before the save dialog opens, so the
                // export reflects the moment of the click, not the moment the file is saved.
                var stats = _captureService.GetStatistics();
                var snapshotTime = DateTime.Now;

                // Show save file dialog
                var fileDialog = _fileDialogVmFactory.Create();
                fileDialog.Title = "Export firmware update log";
                fileDialog.ExtensionFilters = new[] { ".json" };
                fileDialog.LocalProgramsRootDirectoryPath = _pathProvider.GetDeTokenizedPath(
                    _pathProvider.GetDirectory("programs").Path);
                // Proposed name in local time, formatted yyyyMMdd_HHmmss, without an extension.
                // The extension is added below if the chosen path lacks it.
                fileDialog.NameVm.Value = $"firmware_update_log_{snapshotTime:yyyyMMdd_HHmmss}";

                await _dialogService.ShowDialogAsync(fileDialog);

                // Cancel and an empty or blank path both end the export silently, with no message.
                if (fileDialog.Result == MessageBoxDialogResult.Cancel)
                {
                    return;
                }

                string exportFilePath = fileDialog.SelectedPath;

                if (string.IsNullOrWhiteSpace(exportFilePath))
                {
                    return;
                }

                // Ensure .json extension
                if (!exportFilePath.EndsWith(".json"))
                {
                    // The check is case-sensitive, so a path ending in ".JSON" becomes
                    // "….JSON.json".
                    exportFilePath += ".json";
                }

                // Create export object with metadata
                var exportData = new
                {
                    ExportTime = snapshotTime,
                    FailureReason = "FirmwareUpdateFailure",
                    FirmwareFilePath = FirmwareFilePath,
                    TransactionCount = allTransactions.Count,
                    Statistics = new
                    {
                        stats.TotalTransactions,
                        stats.TotalTransmitAttempts,
                        stats.SuccessfulTransactions,
                        stats.TimeoutTransactions,
                        stats.ChecksumErrorTransactions,
                        stats.TransactionsWithRetries,
                        stats.AverageLatencyMs,
                        stats.MinLatencyMs,
                        stats.MaxLatencyMs,
                        stats.SuccessRate,
                        stats.ErrorRate
                    },
                    Transactions = allTransactions.Select(t => new
                    {
                        t.TransactionId,
                        t.StartTime,
                        t.CompletedTime,
                        Type = t.Type.ToString(),
                        t.PacketId,
                        Status = t.Status.ToString(),
                        t.Description,
                        t.CallerTag,
                        t.TimeoutMs,
                        t.LatencyMicroseconds,
                        TransmitAttempts = t.TransmitAttempts.Select(a => new
                        {
                            a.AttemptNumber,
                            a.Timestamp,
                            PayloadHex = a.GetPayloadHex(256),
                            WireHex = a.GetWireHex(256)
                        }).ToList(),
                        Response = t.Response != null ? new
                        {
                            t.Response.Timestamp,
                            PayloadHex = t.Response.GetPayloadHex(256),
                            WireHex = t.Response.GetWireHex(256),
                            ChecksumOk = t.Response.ChecksumOk
                        } : null
                    }).ToList()
                };

                // The anonymous type's property names become the JSON keys as written. Enums were
                // turned into their names with ToString, and a transaction without a response is
                // written as null.
                var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
                var jsonContent = JsonSerializer.Serialize(exportData, jsonOptions);
                // UTF8Encoding(false) writes the text without a byte order mark.
                await _fileService.WriteAllTextAsync(exportFilePath, jsonContent, new UTF8Encoding(false));

                // Only the file name, not the full path, appears in the success message, together
                // with the transaction count.
                var fileInfo = _fileService.GetFileInfo(exportFilePath);
                await _dialogService.ShowMessage(
                    "Export Successful",
                    $"Exported {allTransactions.Count} transactions to {fileInfo.Name}",
                    "Okay",
                    "Cancel");
            }
            catch (Exception ex)
            {
                // Catches failures from the save dialog, serialization and the write. Both
                // services are known to be non-null here, because the guard above returned before
                // the try block.
                _logger.LogError(ex, "Failed to export firmware update log");
                await _dialogService.ShowMessage(
                    "Export Failed",
                    $"Error: {_fileService.Problem(ex)}",
                    "Okay",
                    "Cancel");
            }
        }
    }
}
