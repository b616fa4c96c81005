/*
 * Dialog view model that lists backup archives from the list reader, tracks which rows the user
 * has selected, and runs manual backup, restore, copy-to-removable-drive, delete and eject actions
 * on them. Activation and every action that changes files call RefreshAsync, which rebuilds Rows
 * and subscribes to each row's PropertyChanged. Selection changes then recount SelectedCount and
 * re-query the CanExecute of the four guarded commands. Restore checks the archive, extracts it
 * into a ".partial" sibling of the "backup-to-restore" directory, moves it into place, closes the
 * dialog and restarts the program. Result holds Okay after a completed restore and Cancel after
 * Close.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Gui.Avalonia.Files;
using Solsarel.Gui.Avalonia.SingleWindowApplication;
using Solsarel.M50.Desktop.Backups;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Solsarel.M50.Desktop.ViewModels.Dialogs;

public partial class BackupManagementVm : DialogViewModelBase
{
    private readonly IAutoBackupService _autoBackupService;
    private readonly IAutoBackupListReader _autoBackupListReader;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Supplies the removable drive list and Flush, and turns caught exceptions into message text
    /// through Problem.
    /// </summary>
    private readonly IFileService _userFileService;
    private readonly IFileSystemPathProvider _pathProvider;
    private readonly IApplicationControl _applicationControl;
    private readonly IFactory<DirectoryDialogVm> _directoryDialogVmFactory;

    /// <summary>
    /// Set only by RefreshAsync; true when the reader returned no archives.
    /// </summary>
    [ObservableProperty]
    private bool _isEmpty;

    /// <summary>
    /// Cached count of selected rows, read by CanRestore, CanCopyToUsb and CanDelete; recomputed on
    /// each IsSelected change and reset to 0 on refresh.
    /// </summary>
    [ObservableProperty]
    private int _selectedCount;

    /// <summary>
    /// Keeps its default value until Restore completes (Okay) or Close runs (Cancel).
    /// </summary>
    public MessageBoxDialogResult Result { get; private set; }

    public ObservableCollection<BackupRowVm> Rows { get; } = new();

    public BackupManagementVm(
        IAutoBackupService autoBackupService,
        IAutoBackupListReader autoBackupListReader,
        IDialogService dialogService,
        IFileService userFileService,
        IFileSystemPathProvider pathProvider,
        IApplicationControl applicationControl,
        IFactory<DirectoryDialogVm> directoryDialogVmFactory)
    {
        _autoBackupService = autoBackupService;
        _autoBackupListReader = autoBackupListReader;
        _dialogService = dialogService;
        _userFileService = userFileService;
        _pathProvider = pathProvider;
        _applicationControl = applicationControl;
        _directoryDialogVmFactory = directoryDialogVmFactory;
    }

    /// <summary>
    /// The list is reloaded on every activation, so archives created or removed while the dialog
    /// was away show up.
    /// </summary>
    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // Handlers are detached before clearing, so discarded rows stop calling
        // OnRowPropertyChanged and no longer hold a reference to this view model.
        foreach (var row in Rows)
            row.PropertyChanged -= OnRowPropertyChanged;

        Rows.Clear();
        var archives = await _autoBackupListReader.ReadAllAsync();
        foreach (var archive in archives)
        {
            // New rows start unselected, which keeps the SelectedCount of 0 set below consistent
            // with the rows.
            var row = new BackupRowVm(archive);
            row.PropertyChanged += OnRowPropertyChanged;
            Rows.Add(row);
        }

        IsEmpty = Rows.Count == 0;
        SelectedCount = 0;
        // Needed even with no selection, because eject and copy also depend on whether a removable
        // drive is present right now.
        UpdateActionAvailability();
    }

    private void OnRowPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only selection changes affect command availability; other row notifications are ignored.
        if (e.PropertyName != nameof(BackupRowVm.IsSelected))
            return;

        // Recounting every row instead of adding or subtracting one keeps the count exact, e.g.
        // selecting and then unselecting the same row returns it to 0.
        SelectedCount = Rows.Count(r => r.IsSelected);
        UpdateActionAvailability();
    }

    private void UpdateActionAvailability()
    {
        RestoreCommand.NotifyCanExecuteChanged();
        CopyToUsbCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        EjectDriveCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Restore works on a single archive, so it needs exactly one selected row.
    /// </summary>
    private bool CanRestore() => SelectedCount == 1;

    /// <summary>
    /// Requires at least one selected on-device row and at least one removable drive; selecting
    /// only USB-sourced rows gives false. Drives are checked only when CanExecute is re-queried, so
    /// a newly inserted drive is noticed on the next selection change or refresh.
    /// </summary>
    private bool CanCopyToUsb()
    {
        if (SelectedCount == 0)
            return false;
        var selectedOnDevice = Rows.Any(r => r.IsSelected && r.Source == BackupSource.OnDevice);
        if (!selectedOnDevice)
            return false;
        return _userFileService.GetRemovableDrives().Length > 0;
    }

    private bool CanDelete() => SelectedCount > 0;

    private bool CanEjectDrive() => _userFileService.GetRemovableDrives().Length > 0;

    [RelayCommand]
    private async Task Refresh() => await RefreshAsync();

    [RelayCommand]
    private async Task BackupNow()
    {
        try
        {
            // The "Manual" trigger is what BackupRowVm shows as the "Manual" type label.
            await _autoBackupService.CreateBackupAsync("Manual");
        }
        catch (Exception ex)
        {
            // On failure the list is left as it was and is not refreshed.
            await _dialogService.ShowMessage("Backup Failed", _userFileService.Problem(ex), "Okay", "Cancel");
            return;
        }

        await RefreshAsync();
    }

    [RelayCommand(CanExecute = nameof(CanRestore))]
    private async Task Restore()
    {
        // CanRestore ensures exactly one row is selected, so the first selected row is that row.
        var selected = Rows.FirstOrDefault(r => r.IsSelected);
        if (selected is null) return;

        var result = await _dialogService.ShowMessage(
            "Restore Backup?",
            $"This will overwrite current data with the backup from {selected.CreatedDisplay} ({selected.TypeLabel}, app {selected.AppVersion}).\r\n\r\nThe application must restart to complete the restore. Proceed?",
            "Okay", "Cancel", true);
        // Any answer other than Cancel goes ahead with the restore.
        if (result == MessageBoxDialogResult.Cancel) return;

        try
        {
            // The configured directory path may contain tokens, so it is resolved to a real file
            // system path before use.
            var backupToRestorePath = _pathProvider.GetDeTokenizedPath(_pathProvider.GetDirectory("backup-to-restore").Path);

            // Validate archive is an M50 device backup
            using (var zip = ZipFile.OpenRead(selected.BackupFilePath))
            {
                // One entry under a top-level "machine/" or "programs/" folder is enough to accept
                // the archive.
                var hasMarker = zip.Entries.Any(e =>
                    e.FullName.StartsWith("machine/", StringComparison.Ordinal) ||
                    e.FullName.StartsWith("programs/", StringComparison.Ordinal));
                if (!hasMarker)
                    throw new IOException($"{selected.FileName} is not an M50 backup");
            }

            // The trailing separator is trimmed so ".partial" becomes a sibling name:
            // "/data/restore/" becomes "/data/restore", so the temporary directory is
            // "/data/restore.partial".
            var normalized = Path.TrimEndingDirectorySeparator(backupToRestorePath);
            var partialDir = normalized + ".partial";

            // Clean stale directories from prior runs
            if (Directory.Exists(normalized))
                Directory.Delete(normalized, recursive: true);
            if (Directory.Exists(partialDir))
                Directory.Delete(partialDir, recursive: true);

            try
            {
                // Extracting into the temporary directory and then moving it means the staged
                // directory appears only after extraction has fully succeeded.
                ZipFile.ExtractToDirectory(selected.BackupFilePath, partialDir, overwriteFiles: true);
                Directory.Move(partialDir, normalized);
            }
            catch
            {
                // A failed extraction or move removes the half-written temporary directory, then
                // rethrows so the outer catch reports the error.
                if (Directory.Exists(partialDir))
                    Directory.Delete(partialDir, recursive: true);
                throw;
            }
        }
        catch (Exception ex)
        {
            // After a failure the dialog stays open and no restart happens.
            await _dialogService.ShowMessage("Restore Failed", _userFileService.Problem(ex), "Okay", "Cancel");
            return;
        }

        await _dialogService.ShowMessage(
            "Backup Staged",
            "The backup has been staged. The application will now restart to complete the restore.",
            "Okay", "Cancel");

        // Result is set before CloseDialog so whoever reads it after closing sees the restore; the
        // restart comes last, once the dialog is closed.
        Result = MessageBoxDialogResult.Okay;
        CloseDialog();
        _applicationControl.ProgramRestart();
    }

    [RelayCommand(CanExecute = nameof(CanCopyToUsb))]
    private async Task CopyToUsb()
    {
        // Selected rows from a USB source are skipped; only on-device archives are copied.
        var rowsToCopy = Rows.Where(r => r.IsSelected && r.Source == BackupSource.OnDevice).ToList();
        if (rowsToCopy.Count == 0) return;

        var drives = _userFileService.GetRemovableDrives();
        if (drives.Length == 0) return;

        string? destPath;
        // With one drive its root is used directly; with several the user picks a directory
        // limited to removable disks.
        if (drives.Length == 1)
        {
            destPath = drives[0].RootDirectory.FullName;
        }
        else
        {
            var dirDialog = _directoryDialogVmFactory.Create();
            dirDialog.RemovableDisksOnly = true;
            dirDialog.Title = "Select USB destination";
            await _dialogService.ShowDialogAsync(dirDialog);
            if (dirDialog.Result == MessageBoxDialogResult.Cancel) return;
            destPath = dirDialog.SelectedPath;
        }

        if (string.IsNullOrWhiteSpace(destPath)) return;

        var copied = 0;
        foreach (var row in rowsToCopy)
        {
            try
            {
                // Each file keeps its name at the destination, and an existing file with that name
                // is overwritten.
                var fileName = Path.GetFileName(row.BackupFilePath);
                var destFile = Path.Combine(destPath, fileName);
                File.Copy(row.BackupFilePath, destFile, overwrite: true);
                // Flush runs on each copied file before it is counted, and before the drive can be
                // ejected.
                _userFileService.Flush(destFile);
                copied++;
            }
            catch (Exception ex)
            {
                await _dialogService.ShowMessage("Copy Failed",
                    $"Failed to copy {Path.GetFileName(row.BackupFilePath)}: {_userFileService.Problem(ex)}",
                    "Okay", "Cancel");
                // Copying stops at the first failure and the remaining rows are not tried; with 3
                // rows and a failure on the second, the summary reads "Copied 1 of 3".
                break;
            }
        }

        // The list is refreshed only when at least one file was copied.
        if (copied > 0)
        {
            await _dialogService.ShowMessage("Copy Complete", $"Copied {copied} of {rowsToCopy.Count} backup(s) to USB.", "Okay", "Cancel");
            await RefreshAsync();
        }
    }

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private async Task Delete()
    {
        // Unlike copy, delete takes every selected row, whatever its source.
        var rowsToDelete = Rows.Where(r => r.IsSelected).ToList();
        if (rowsToDelete.Count == 0) return;

        var result = await _dialogService.ShowMessage(
            "Delete Backup?",
            $"Permanently delete {rowsToDelete.Count} backup(s)? This cannot be undone.",
            "Okay", "Cancel", true);
        if (result == MessageBoxDialogResult.Cancel) return;

        // Deleting stops at the first failure, but the refresh below still runs so files already
        // deleted leave the list.
        foreach (var row in rowsToDelete)
        {
            try
            {
                File.Delete(row.BackupFilePath);
            }
            catch (Exception ex)
            {
                await _dialogService.ShowMessage("Delete Failed",
                    $"Failed to delete {Path.GetFileName(row.BackupFilePath)}: {_userFileService.Problem(ex)}",
                    "Okay", "Cancel");
                break;
            }
        }

        await RefreshAsync();
    }

    [RelayCommand(CanExecute = nameof(CanEjectDrive))]
    private async Task EjectDrive()
    {
        // The list is reloaded after the eject because rows sourced from the removed drive may no
        // longer exist.
        await DriveEject.EjectAsync(_userFileService, _dialogService, _directoryDialogVmFactory, null);
        await RefreshAsync();
    }

    [RelayCommand]
    private void Close()
    {
        // Closing without a restore always reports Cancel.
        Result = MessageBoxDialogResult.Cancel;
        CloseDialog();
    }
}
