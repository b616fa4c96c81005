using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Core.Updates;
using Solsarel.Core.Updates.Maintenance;
using Solsarel.Gui.Avalonia.SingleWindowApplication;
using Microsoft.Extensions.Logging;

namespace Solsarel.M50.Desktop.ViewModels.Dialogs;

/// <summary>
/// Runs a system update pass (maintenance tasks and drive firmware) for a plan, then offers
/// Restart, Close, or on failure Export Log, Retry and Quit. At startup it first waits for the
/// controller and plans again, since the firmware step is only known once the drive is connected.
/// </summary>
public partial class SystemUpdateDialogVm : DialogViewModelBase
{
    private readonly IUpdateManager _updateManager;
    private readonly IApplicationControl _applicationControl;
    private readonly IPrivilegedCommandRunner _runner;
    private readonly IDialogService _dialogService;
    private readonly IFileService _fileService;
    private readonly IFileSystemPathProvider _pathProvider;
    private readonly ILogger<SystemUpdateDialogVm> _logger;

    /// <summary>
    /// Every status line of the passes run by this dialog, for Export Log.
    /// </summary>
    private readonly List<string> _log = new();
    private bool _started;
    private RebootRequest _reboot;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private string _statusDetail = string.Empty;

    [ObservableProperty]
    private int _progress;

    [ObservableProperty]
    private bool _isProgressIndeterminate = true;

    [ObservableProperty]
    private bool _isProgressBarVisible;

    [ObservableProperty]
    private bool _showFailureButtons;

    [ObservableProperty]
    private bool _showRestartButton;

    [ObservableProperty]
    private bool _showCloseButton;

    /// <summary>
    /// Set by StartupSystemUpdates: the dialog starts from InitialStartupPlan and runs
    /// WaitForControllerAsync before the pass.
    /// </summary>
    public bool CheckPendingUpdatesOnStartup { get; set; }

    public PendingWorkPlan? InitialStartupPlan { get; set; }

    public Func<Task>? WaitForControllerAsync { get; set; }

    /// <summary>
    /// The work still to do; empty once a pass has succeeded without needing a restart.
    /// </summary>
    public PendingWorkPlan Plan { get; set; } = PendingWorkPlan.Empty;

    /// <summary>
    /// True once WaitForControllerAsync has completed, so startup need not connect again.
    /// </summary>
    public bool ControllerCheckCompleted { get; private set; }

    /// <summary>
    /// Shows the dialog's course with nothing installed (--preview-system-update).
    /// </summary>
    public bool PreviewMode { get; set; }

    public SystemUpdateDialogVm(
        IUpdateManager updateManager,
        IApplicationControl applicationControl,
        IPrivilegedCommandRunner runner,
        IDialogService dialogService,
        IFileService fileService,
        IFileSystemPathProvider pathProvider,
        ILogger<SystemUpdateDialogVm> logger)
    {
        _updateManager = updateManager;
        _applicationControl = applicationControl;
        _runner = runner;
        _dialogService = dialogService;
        _fileService = fileService;
        _pathProvider = pathProvider;
        _logger = logger;
    }

    /// <summary>
    /// Runs once per instance; later activations only call the base.
    /// </summary>
    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        if (_started) return;
        _started = true;

        if (PreviewMode)
        {
            await PreviewAsync();
            return;
        }

        if (CheckPendingUpdatesOnStartup)
        {
            Plan = InitialStartupPlan ?? Plan;
            if (WaitForControllerAsync != null)
            {
                StatusMessage = "Preparing System Update";
                StatusDetail = "Connecting to the controller…";
                IsProgressIndeterminate = true;
                IsProgressBarVisible = true;
                try
                {
                    await WaitForControllerAsync();
                    ControllerCheckCompleted = true;
                    Plan = await _updateManager.PlanSystemUpdateAsync();
                }
                catch (Exception ex)
                {
                    // The pass still runs on the plan made before the controller was there.
                    _logger.LogWarning(ex, "Controller check before the system update failed");
                    AddLog("Controller check failed: " + ex.Message);
                }
            }
        }

        if (!Plan.HasWork)
        {
            CloseDialog();
            return;
        }

        await RunPlanAsync();
    }

    private async Task RunPlanAsync()
    {
        ShowFailureButtons = false;
        ShowRestartButton = false;
        ShowCloseButton = false;
        StatusMessage = "Installing System Updates";
        StatusDetail = "Do not power off the machine.";
        Progress = 0;
        IsProgressIndeterminate = true;
        IsProgressBarVisible = true;

        var firmwareProgress = new Progress<int>(p =>
        {
            IsProgressIndeterminate = false;
            Progress = p;
        });
        var status = new Progress<string>(s =>
        {
            StatusDetail = s;
            AddLog(s);
        });

        SystemUpdatePassResult result;
        try
        {
            result = await _updateManager.ExecuteSystemUpdatePlanAsync(Plan, firmwareProgress, status);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "System update pass failed");
            AddLog(ex.ToString());
            StatusDetail = ex.Message;
            result = new SystemUpdatePassResult(false, RebootRequest.None);
        }

        IsProgressBarVisible = false;
        if (!result.Success)
        {
            StatusMessage = "System Update Failed";
            ShowFailureButtons = true;
            return;
        }

        StatusMessage = "System Update Complete";
        // New firmware takes effect when the application starts again, as after the firmware
        // update dialog.
        if (result.Reboot == RebootRequest.Reboot || Plan.FirmwareUpdateNeeded)
        {
            _reboot = result.Reboot;
            StatusDetail = "The machine must restart to finish the update.";
            ShowRestartButton = true;
        }
        else
        {
            Plan = PendingWorkPlan.Empty;
            StatusDetail = string.Empty;
            ShowCloseButton = true;
        }
    }

    private async Task PreviewAsync()
    {
        StatusMessage = "Installing System Updates";
        StatusDetail = "Preview: nothing is installed.";
        IsProgressIndeterminate = false;
        IsProgressBarVisible = true;
        for (var p = 0; p <= 100; p += 10)
        {
            Progress = p;
            await Task.Delay(200);
        }
        IsProgressBarVisible = false;
        StatusMessage = "System Update Complete";
        ShowCloseButton = true;
    }

    private void AddLog(string line) => _log.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}");

    [RelayCommand]
    private async Task Retry()
    {
        _logger.LogInformation("User chose to retry the system update");
        Plan = await _updateManager.PlanSystemUpdateAsync();
        if (!Plan.HasWork)
        {
            CloseDialog();
            return;
        }
        await RunPlanAsync();
    }

    [RelayCommand]
    private void Quit()
    {
        _logger.LogInformation("User quit after a failed system update");
        _applicationControl.ProgramExit();
    }

    /// <summary>
    /// Reboots the machine when a task asked for it; otherwise restarts the application.
    /// </summary>
    [RelayCommand]
    private async Task Restart()
    {
        if (_reboot != RebootRequest.Reboot)
        {
            _applicationControl.ProgramRestart();
            return;
        }
        var reboot = await _runner.RunAsync(["systemctl", "reboot"]);
        if (!reboot.Succeeded)
        {
            _logger.LogError("Reboot failed ({ExitCode}): {StdErr}", reboot.ExitCode, reboot.StdErr);
            StatusDetail = "The machine could not be restarted: " + reboot.StdErr.Trim();
        }
    }

    [RelayCommand]
    private void Close()
    {
        CloseDialog();
    }

    /// <summary>
    /// Writes the status lines of this dialog's passes to a text file in the programs directory,
    /// where the data exchange screens can copy it to a USB drive.
    /// </summary>
    [RelayCommand]
    private async Task ExportLog()
    {
        try
        {
            var exportFilePath = _fileService.CombineToPath(
                _pathProvider.GetDeTokenizedPath(_pathProvider.GetDirectory("programs").Path),
                $"system_update_log_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            await _fileService.WriteAllTextAsync(exportFilePath,
                string.Join(Environment.NewLine, _log) + Environment.NewLine, new UTF8Encoding(false));
            await _dialogService.ShowMessage("Export Successful",
                $"Exported the system update log to {_fileService.GetFileInfo(exportFilePath).Name}", "Okay", "Cancel");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to export the system update log");
            await _dialogService.ShowMessage("Export Failed", $"Error: {_fileService.Problem(ex)}", "Okay", "Cancel");
        }
    }
}
