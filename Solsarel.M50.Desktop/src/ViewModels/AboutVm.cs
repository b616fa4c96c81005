/*
 * Backs an about and maintenance page. It shows the application version, the time of the last
 * update check and details read from the connected controller, and offers commands to check for
 * updates, install firmware or an application package from a file, manage backups and eject a
 * removable drive. BindView subscribes to connection-state and update-state events, and UnbindView
 * removes them; the handlers refresh the displayed state and re-evaluate whether the update
 * commands may run. On activation, and whenever the connection becomes Ready, a fire-and-forget
 * refresh reads five controller objects and writes the ones that succeed to the UI on the UI
 * thread.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.Gui.Avalonia.Files;
using Solsarel.Gui.Avalonia.SingleWindowApplication;
using Solsarel.Industrial.Bus.Drivers;
using Solsarel.M50.Desktop.ViewModels.Dialogs;
using Solsarel.Core.Updates;

namespace Solsarel.M50.Desktop.ViewModels;

public partial class AboutVm : ViewModelBase
{
    private readonly Cs9010Service _cs9010Service;
    private readonly IDialogService _dialogService;
    private readonly IFileService _fileService;
    private readonly IFileSystemPathProvider _pathProvider;
    private readonly IFactory<FileDialogVm> _fileDialogVmFactory;
    private readonly IFactory<DirectoryDialogVm> _directoryDialogVmFactory;
    private readonly IApplicationControl _applicationControl;
    private readonly M50ApplicationVersionInformation _versionInformation;
    private readonly IUpdateManager _updateManager;
    private readonly IFactory<ApplicationUpdateDialogVm> _applicationUpdateDialogVmFactory;
    private readonly IFactory<FirmwareUpdateDialogVm> _firmwareUpdateDialogVmFactory;
    private readonly IFactory<BackupManagementVm> _backupManagementVmFactory;
    /// <summary>
    /// Binary semaphore with one slot. RefreshPlcDetailsAsync takes it with a zero timeout, so a
    /// second refresh started while one is reading returns at once instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _plcDetailsRefreshLock = new(1, 1);

    public AboutVm(
        Cs9010Service cs9010Service,
        IDialogService dialogService,
        IFileService fileService,
        IFileSystemPathProvider pathProvider,
        IFactory<FileDialogVm> fileDialogVmFactory,
        IFactory<DirectoryDialogVm> directoryDialogVmFactory,
        IApplicationControl applicationControl,
        M50ApplicationVersionInformation versionInformation,
        IUpdateManager updateManager,
        IFactory<FirmwareUpdateDialogVm> firmwareUpdateDialogVmFactory,
        IFactory<ApplicationUpdateDialogVm> applicationUpdateDialogVmFactory,
        IFactory<BackupManagementVm> backupManagementVmFactory)
    {
        _cs9010Service = cs9010Service;
        _dialogService = dialogService;
        _fileService = fileService;
        _pathProvider = pathProvider;
        _fileDialogVmFactory = fileDialogVmFactory;
        _directoryDialogVmFactory = directoryDialogVmFactory;
        _applicationControl = applicationControl;
        _versionInformation = versionInformation;
        _updateManager = updateManager;
        _firmwareUpdateDialogVmFactory = firmwareUpdateDialogVmFactory;
        _applicationUpdateDialogVmFactory = applicationUpdateDialogVmFactory;
        _backupManagementVmFactory = backupManagementVmFactory;

        // These entries are read-only display fields. The version and last-check values are set
        // here and again on each activation, and connection state is seeded from the service's
        // current value. The controller fields stay empty until a refresh succeeds.
        this.ApplicationVersionVm = new()
        {
            Title = "Application Version",
            IsReadOnly = true,
            Value = _versionInformation.ApplicationVersion,
            CenterContent = true,
        };

        this.LastCheckedForUpdatesVm = new()
        {
            Title = "Last Checked for Update",
            IsReadOnly = true,
            Value = _updateManager.LastCheckedForUpdates.ToString("g"),
            CenterContent = true,
        };

        this.ControllerFirmwareVersionVm = new() { Title = "Firmware Version", IsReadOnly = true, CenterContent = true };
        this.ConnectionStateVm = new() { Title = "Connection State", IsReadOnly = true, CenterContent = true, Value = _cs9010Service.ConnectionState.ToString() };
        this.ControllerBootCountVm = new() { Title = "Boot Count", IsReadOnly = true, CenterContent = true };
        this.ActiveBankVm = new() { Title = "Active Bank", IsReadOnly = true, CenterContent = true };
        this.RunTimeVm = new() { Title = "Run Hours", IsReadOnly = true, CenterContent = true };
        this.MotorRunTimeVm = new() { Title = "Motor Run Hours", IsReadOnly = true, CenterContent = true };
    }

    public TitledTextBoxEntryVm ApplicationVersionVm { get; }
    public TitledTextBoxEntryVm LastCheckedForUpdatesVm { get; }
    public TitledTextBoxEntryVm ControllerFirmwareVersionVm { get; }
    public TitledTextBoxEntryVm ConnectionStateVm { get; }
    public TitledTextBoxEntryVm ControllerBootCountVm { get; }
    public TitledTextBoxEntryVm ActiveBankVm { get; }
    public TitledTextBoxEntryVm RunTimeVm { get; }
    public TitledTextBoxEntryVm MotorRunTimeVm { get; }

    /// <summary>
    /// Label updates and command re-evaluation are marshalled onto the UI thread. The refresh
    /// request is made from the caller's thread, since RefreshPlcDetailsAsync does its own checks
    /// and posts its results to the UI thread.
    /// </summary>
    private void OnConnectionStateChanged(object? sender, Cs9010ConnectionState state)
    {
        UiThreadHelper.RunOnUiThread(() =>
        {
            this.ConnectionStateVm.Value = state.ToString();
            // Re-queries the CanExecute methods of the three update commands, so that bound
            // buttons reflect the new state.
            this.CheckForUpdatesCommand.NotifyCanExecuteChanged();
            this.UpdateFirmwareCommand.NotifyCanExecuteChanged();
            this.UpdateApplicationCommand.NotifyCanExecuteChanged();
        });

        // Reaching Ready triggers a details refresh. RefreshPlcDetailsAsync drops the request if
        // the page is not active.
        if (state == Cs9010ConnectionState.Ready)
            RequestPlcDetailsRefresh();
    }

    /// <summary>
    /// Shared by both the application and the system update state events; it only re-evaluates
    /// command availability.
    /// </summary>
    private void OnUpdateStateChanged(object? sender, EventArgs e)
    {
        UiThreadHelper.RunOnUiThread(() =>
        {
            this.CheckForUpdatesCommand.NotifyCanExecuteChanged();
            this.UpdateFirmwareCommand.NotifyCanExecuteChanged();
            this.UpdateApplicationCommand.NotifyCanExecuteChanged();
        });
    }

    public override void BindView()
    {
        base.BindView();
        // These subscriptions pair one-for-one with the removals in UnbindView. Until they are
        // removed, the services' event delegates keep a reference to this view model.
        _cs9010Service.ConnectionStateChanged += OnConnectionStateChanged;
        _updateManager.ApplicationUpdateStateChanged += OnUpdateStateChanged;
        _updateManager.SystemUpdateStateChanged += OnUpdateStateChanged;
        // The connection state may have changed while the page was unbound, so the displayed value
        // is resynced here.
        this.ConnectionStateVm.Value = _cs9010Service.ConnectionState.ToString();
    }

    public override void UnbindView()
    {
        _cs9010Service.ConnectionStateChanged -= OnConnectionStateChanged;
        _updateManager.ApplicationUpdateStateChanged -= OnUpdateStateChanged;
        _updateManager.SystemUpdateStateChanged -= OnUpdateStateChanged;
        base.UnbindView();
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();

        // Stops the service's automatic polling when this page becomes active.
        _cs9010Service.StopAutoPoll();

        this.ApplicationVersionVm.Value = _versionInformation.ApplicationVersion;
        this.LastCheckedForUpdatesVm.Value = _updateManager.LastCheckedForUpdates.ToString("g");

        RequestPlcDetailsRefresh();
    }

    /// <summary>
    /// Discards the task, so event handlers and activation return without waiting for the
    /// controller reads.
    /// </summary>
    private void RequestPlcDetailsRefresh()
    {
        _ = RefreshPlcDetailsAsync();
    }

    private async Task RefreshPlcDetailsAsync()
    {
        // Both guards run before the lock is taken, so a refresh for an inactive page or a
        // controller that is not Ready never occupies the slot.
        if (!this.IsActive)
            return;

        if (_cs9010Service.ConnectionState != Cs9010ConnectionState.Ready)
            return;

        // WaitAsync(0) returns false at once if another refresh holds the slot, and the request is
        // dropped, not queued. For example, if Ready arrives during the activation refresh, the
        // objects are read once, not twice.
        if (!await _plcDetailsRefreshLock.WaitAsync(0))
            return;

        try
        {
            // Each value stays null unless its read succeeds. A null value later means the field
            // keeps its previous text.
            string? firmwareVersion = null;
            string? bootCount = null;
            string? activeBank = null;
            string? runHours = null;
            string? motorRunHours = null;

            // The first tuple item is a result code, and a non-negative code counts as success.
            // The decoded value is then taken from the service's ObjectDictionary rather than from
            // the tuple.
            if ((await _cs9010Service.TryReadObjectAsync(Cs9010ObjectIndex.FirmwareVersion)).Item1 >= 0)
                firmwareVersion = _cs9010Service.ObjectDictionary.GetFirmwareVersionString();

            if ((await _cs9010Service.TryReadObjectAsync(Cs9010ObjectIndex.BootCount)).Item1 >= 0)
                bootCount = _cs9010Service.ObjectDictionary.BootCounter.ToString();

            if ((await _cs9010Service.TryReadObjectAsync(Cs9010ObjectIndex.StatusWord)).Item1 >= 0)
            {
                // Only the ApplicationActiveFlashBank bit is used: set means "Bank 2", clear means
                // "Bank 1".
                var statusWord = (StatusWordBits)_cs9010Service.ObjectDictionary.StatusWord;
                activeBank = statusWord.HasFlag(StatusWordBits.ApplicationActiveFlashBank) ? "Bank 2" : "Bank 1";
            }

            // For the run-time objects, the second tuple item is used directly as a count of
            // seconds.
            var (runTimeResult, runTimeSeconds) = await _cs9010Service.TryReadObjectAsync(Cs9010ObjectIndex.RunTimeSeconds);
            if (runTimeResult >= 0)
            {
                // Example: 9000 seconds is 2.5 hours and shows "2.5". 3690 seconds is 1.025 hours,
                // which rounds to 1.0 and shows "1.0". F1 formats with the current culture, so the
                // decimal separator may be a comma.
                var totalHours = TimeSpan.FromSeconds(runTimeSeconds).TotalHours;
                runHours = $"{Math.Round(totalHours, 1):F1}";
            }

            var (motorRunTimeResult, motorRunTimeSeconds) = await _cs9010Service.TryReadObjectAsync(Cs9010ObjectIndex.MotorRunTimeSeconds);
            if (motorRunTimeResult >= 0)
            {
                var totalHours = TimeSpan.FromSeconds(motorRunTimeSeconds).TotalHours;
                motorRunHours = $"{Math.Round(totalHours, 1):F1}";
            }

            // The values are applied in one batch on the UI thread. IsActive is checked again
            // because the page may have been deactivated while the reads were awaited.
            UiThreadHelper.RunOnUiThread(() =>
            {
                if (!this.IsActive)
                    return;

                if (firmwareVersion is not null)
                    this.ControllerFirmwareVersionVm.Value = firmwareVersion;
                if (bootCount is not null)
                    this.ControllerBootCountVm.Value = bootCount;
                if (activeBank is not null)
                    this.ActiveBankVm.Value = activeBank;
                if (runHours is not null)
                    this.RunTimeVm.Value = runHours;
                if (motorRunHours is not null)
                    this.MotorRunTimeVm.Value = motorRunHours;
            });
        }
        finally
        {
            // Released in finally, so that an exception from a read does not leave the slot taken
            // and block every later refresh.
            _plcDetailsRefreshLock.Release();
        }
    }

    /// <summary>
    /// The displayed controller values are left in place; the next activation refreshes them.
    /// </summary>
    public override async Task OnDeactivatedAsync()
    {
        await base.OnDeactivatedAsync();
    }

    /// <summary>
    /// Returns null when the dialog is cancelled or no path is chosen. Otherwise it appends ".henx"
    /// when missing and returns the file info without checking existence, which UpdateFirmware
    /// does. The suffix test is case-sensitive, so "fw.HENX" becomes "fw.HENX.henx".
    /// </summary>
    private async Task<FileInfo?> GetFirmwareFileInfoFromUser()
    {
        var fileDialog = _fileDialogVmFactory.Create();
        fileDialog.Title = "Select firmware file to install";
        fileDialog.ExtensionFilters = [ ".henx" ];
        // The dialog's local root is the "programs" directory, with its tokens resolved to a real
        // path.
        fileDialog.LocalProgramsRootDirectoryPath = _pathProvider.GetDeTokenizedPath(_pathProvider.GetDirectory("programs").Path);

        await _dialogService.ShowDialogAsync(fileDialog);
        if (fileDialog.Result == MessageBoxDialogResult.Cancel)
            return null;

        var firmwarePath = fileDialog.SelectedPath;

        if (string.IsNullOrWhiteSpace(firmwarePath))
            return null;

        if (!firmwarePath.EndsWith(".henx"))
            firmwarePath += ".henx";

        return _fileService.GetFileInfo(firmwarePath);
    }

    /// <summary>
    /// Only a running system update blocks the check.
    /// </summary>
    private bool CanCheckForUpdates()
    {
        return !_updateManager.IsSystemUpdateInProgress();
    }

    [RelayCommand(CanExecute = nameof(CanCheckForUpdates))]
    private async Task CheckForUpdates()
    {
        // A null result means no update is available. The pattern `is not { } updateDescription`
        // both tests for null and binds the non-null value.
        if (await _updateManager.CheckForUpdates() is not { } updateDescription)
        {
            await _dialogService.ShowMessage("No Updates", "No updates are currently available.", "Okay", "Cancel", false);
            return;
        }

        // The update server's description (Solsarel.Core UpdateDescription) names one application package and
        // has no component list, so the application branch is the only one; system updates are planned
        // apart (IUpdateManager.PlanSystemUpdateAsync). The found update goes to the update dialog, as
        // App's start-up check does.
        if (await _dialogService.ShowMessage("Application Update Available", "An application update is available. Would you like to install it now?", "Yes", "No", true) == MessageBoxDialogResult.Cancel)
            return;

        // A new dialog is created from the factory on each call and given the found description.
        // UpdateApplication instead sets LocalPackagePath.
        var applicationUpdateDialog = _applicationUpdateDialogVmFactory.Create();
        applicationUpdateDialog.UpdateDescription = updateDescription;
        await _dialogService.ShowDialogAsync(applicationUpdateDialog);
    }

    /// <summary>
    /// Firmware installation is blocked while either an application update or a system update is
    /// running.
    /// </summary>
    private bool CanUpdateFirmware()
    {
        return !_updateManager.IsApplicationUpdateInProgress() && !_updateManager.IsSystemUpdateInProgress();
    }

    [RelayCommand(CanExecute = nameof(CanUpdateFirmware))]
    private async Task UpdateFirmware()
    {
        var firmwareFileInfo = await GetFirmwareFileInfoFromUser();

        // A missing file or a cancelled selection ends the command silently, without a message.
        if (firmwareFileInfo is null || !firmwareFileInfo.Exists)
            return;

        // The user confirms by file name before the firmware dialog is created and given the full
        // path.
        var result = await _dialogService.ShowMessage($"Install firmware?", $"Update firmware from {firmwareFileInfo.Name}?",  "Okay", "Cancel", true);
        if (result == MessageBoxDialogResult.Cancel)
            return;

        var firmwareUpdateDialogVm = _firmwareUpdateDialogVmFactory.Create();
        firmwareUpdateDialogVm.FirmwareFilePath = firmwareFileInfo.FullName;

        await _dialogService.ShowDialogAsync(firmwareUpdateDialogVm);
    }

    [RelayCommand]
    private async Task ManageBackups()
    {
        var backupManagementDialogVm = _backupManagementVmFactory.Create();
        await _dialogService.ShowDialogAsync(backupManagementDialogVm);
    }

    /// <summary>
    /// Reads the current drive list each time CanExecute is evaluated, for example after
    /// NotifyCanExecuteChanged.
    /// </summary>
    private bool CanEjectDrive()
    {
        var drives = _fileService.GetRemovableDrives();
        return drives.Length > 0;
    }

    [RelayCommand(CanExecute = nameof(CanEjectDrive))]
    private async Task EjectDrive()
    {
        var removableDrives = _fileService.GetRemovableDrives();

        string removableDrivePath;
        MessageBoxDialogResult result;
            
        // With exactly one drive, the user confirms by name and its root path is used. Otherwise,
        // a directory dialog limited to removable disks picks one.
        if (removableDrives.Length == 1)
        {
            removableDrivePath = removableDrives[0].RootDirectory.FullName;
            result = await _dialogService.ShowMessage("Eject removable device", $"Eject {removableDrives[0].Name}?", "Okay", "Cancel", true);
        }
        else
        {
            var fileDialog = _directoryDialogVmFactory.Create();
            fileDialog.RemovableDisksOnly = true;
            fileDialog.Title = "Select removable drive";

            await _dialogService.ShowDialogAsync(fileDialog);
            result = fileDialog.Result;
            removableDrivePath = fileDialog.SelectedPath;
        }

        // Both branches feed one check. Cancel in either the message box or the directory dialog
        // ends the command here, as does an empty selected path.
        if (result == MessageBoxDialogResult.Cancel)
            return;

        if (string.IsNullOrWhiteSpace(removableDrivePath))
            return;
        
        // Only IO, access and Win32 errors are shown to the user, using the file service's Problem
        // text; any other exception propagates out of the command.
        try
        {
            _fileService.EjectRemovableDrive(removableDrivePath);
        }
        catch (Exception ex)
            when (ex is IOException || ex is UnauthorizedAccessException || ex is Win32Exception)
        {
            await _dialogService.ShowMessage("Eject failed", _fileService.Problem(ex), "Okay", "Cancel", false);
            return;
        }

        await _dialogService.ShowMessage("Device ejected", "Removable drive ejected successfully.", "Okay", "Cancel", false);

        // Runs only after a successful eject. The drive list may have shrunk, so the button's
        // availability is re-queried.
        this.EjectDriveCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Only a controller firmware operation blocks application installation.
    /// </summary>
    private bool CanUpdateApplication()
    {
        return !_cs9010Service.IsFirmwareOperationInProgress();
    }

    [RelayCommand(CanExecute = nameof(CanUpdateApplication))]
    private async Task UpdateApplication()
    {
        // Checked again at execution, because the firmware state can change between the last
        // CanExecute evaluation and the click.
        if (_cs9010Service.IsFirmwareOperationInProgress())
        {
            await _dialogService.ShowMessage("Firmware Update In Progress", "Cannot perform application update while firmware update is in progress.", "Okay", "Cancel", false);
            return;
        }

        var fileDialogVm = _fileDialogVmFactory.Create();
        fileDialogVm.Title = "Select application package file to install";
        fileDialogVm.ExtensionFilters = [ ".deb" ];
        fileDialogVm.LocalProgramsRootDirectoryPath = _pathProvider.GetDeTokenizedPath(_pathProvider.GetDirectory("programs").Path);

        await _dialogService.ShowDialogAsync(fileDialogVm);

        if (fileDialogVm.Result == MessageBoxDialogResult.Cancel)
            return;

        var applicationFilePath = fileDialogVm.SelectedPath;

        if (string.IsNullOrWhiteSpace(applicationFilePath))
            return;

        // Same extension rule as for firmware: ".deb" is appended when missing, and the test is
        // case-sensitive.
        if (!applicationFilePath.EndsWith(".deb"))
            applicationFilePath += ".deb";

        // If the resulting file does not exist, the command ends silently.
        var applicationFileInfo = _fileService.GetFileInfo(applicationFilePath);
        if (!applicationFileInfo.Exists)
            return;

        var applicationUpdateDialog = _applicationUpdateDialogVmFactory.Create();
        // This dialog receives a local package path, whereas CheckForUpdates passes an update
        // description.
        applicationUpdateDialog.LocalPackagePath = applicationFileInfo.FullName;
        await _dialogService.ShowDialogAsync(applicationUpdateDialog);
    }
}
