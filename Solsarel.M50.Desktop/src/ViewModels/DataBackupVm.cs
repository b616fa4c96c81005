using System.IO.Compression;

using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Gui.Avalonia.Files;

using CommunityToolkit.Mvvm.Input;

namespace Solsarel.M50.Desktop.ViewModels;

/// <summary>
/// VM for backing up and restoring data
/// </summary>
/// <param name="pathProvider">Path provider</param>
/// <param name="dialogService">Dialog service</param>
/// <param name="fileService">File service</param>
/// <param name="fileDialogVmFactory">File dialog VM factory</param>
/// <param name="directoryDialogVmFactory">Directory dialog VM factory</param>
public partial class DataBackupVm(
    IFileSystemPathProvider pathProvider,
    IDialogService dialogService,
    IFileService fileService,
    IFactory<FileDialogVm> fileDialogVmFactory,
    IFactory<DirectoryDialogVm> directoryDialogVmFactory)
    : ViewModelBase
{
    #region Dependencies

    private readonly IFileSystemPathProvider _pathProvider = pathProvider;
    private readonly IDialogService _dialogService = dialogService;
    private readonly IFileService _fileService = fileService;
    private readonly IFactory<FileDialogVm> _fileDialogVmFactory = fileDialogVmFactory;
    private readonly IFactory<DirectoryDialogVm> _directoryDialogVmFactory = directoryDialogVmFactory;

    #endregion Dependencies

    #region Lifecycle

    /// <summary>
    /// Re-evaluates CanEjectDrive whenever the screen is shown, so the Eject button reflects drives
    /// plugged in or removed while another screen was open.
    /// </summary>
    public override async Task OnActivatedAsync()
    {
        EjectDriveCommand.NotifyCanExecuteChanged();
        await base.OnActivatedAsync();
    }

    #endregion Lifecycle

    #region Commands

    /// <summary>
    /// Backup data by archiving the data from the Data directory in the given output location. Allows user to set the file name.
    /// </summary>
    [RelayCommand]
    private async Task BackupData()
    {
        FileDialogVm fileDialog = _fileDialogVmFactory.Create();
        /* Show Save File Dialog box 
         * Dialog created using the Factory pattern because
         * we need certain params to be passed into the
         * constructors as arguments
         */
        fileDialog.Title = "Select backup destination";
        fileDialog.ExtensionFilters = new[] { ".zip" };
        fileDialog.LocalProgramsRootDirectoryPath = _pathProvider.GetDeTokenizedPath(
            _pathProvider.GetDirectory("data").Path);
        fileDialog.NameVm.Value =
            $"m50_backup_{DateTime.Now:yyyyMMdd_hhmmss}";


        await _dialogService.ShowDialogAsync(fileDialog);
        // Only Cancel stops here; any other result goes on to the path checks below.
        if (fileDialog.Result == MessageBoxDialogResult.Cancel)
        {
            return;
        }

        string? destinationFilePath = fileDialog.SelectedPath;
        if (string.IsNullOrWhiteSpace(destinationFilePath))
        {
            return;
        }
        // The check is case-sensitive, so a name ending in ".ZIP" also gets ".zip" appended.
        if (!destinationFilePath.EndsWith(".zip"))
        {
            destinationFilePath += ".zip";
        }

        string tempArchivePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        try
        {
            // Archives the data directory the dialog was rooted on, not the folder the user
            // browsed to. The archive is written outside that directory first, then moved into
            // place; File.Move throws IOException when the destination file already exists,
            // and the catch below reports it.
            ZipFile.CreateFromDirectory(fileDialog.LocalProgramsRootDirectoryPath, tempArchivePath);
            File.Move(tempArchivePath, destinationFilePath);
        }
        catch (Exception ex)
        {
            await _dialogService.ShowMessage(
                "Error Creating Backup",
                ex.Message, "Okay", "Cancel");
            return;
        }
        finally
        {
            if (File.Exists(tempArchivePath))
            {
                File.Delete(tempArchivePath);
            }
        }
        // Used only for the file name in the message, so the user sees the name without the full
        // path.
        var backupResultFile = _fileService.GetFileInfo(destinationFilePath);
        await _dialogService.ShowMessage(
            "Backup Successful",
            $"Backup archive written to {backupResultFile.Name}", "Okay", "Cancel");
    }

    /// <summary>
    /// Restore data from a backup archive by selecting the archive and extracting it to a "backup-to-restore"
    /// directory; the user is then told to restart the application. Caller must selct the file name with the provided dialog.
    /// </summary>
    [RelayCommand]
    private async Task RestoreData()
    {
        FileDialogVm fileDialog = _fileDialogVmFactory.Create();
        /* Show Open File Dialog box 
         * Dialog created using the Factory pattern because
         * we need certain params to be passed into the
         * constructors as arguments
         */
        fileDialog.Title = "Select backup archive to restore";
        fileDialog.ExtensionFilters = new[] { ".zip" };
        fileDialog.LocalProgramsRootDirectoryPath = _pathProvider.GetDeTokenizedPath(
            _pathProvider.GetDirectory("data").Path);

        await _dialogService.ShowDialogAsync(fileDialog);
        if (fileDialog.Result == MessageBoxDialogResult.Cancel)
        {
            return;
        }
        string? backupFilePath = fileDialog.SelectedPath;
        if (string.IsNullOrWhiteSpace(backupFilePath))
        {
            return;
        }
        // A name picked without an extension is resolved to "name.zip", and the Exists check below
        // applies to that resolved path.
        if (!backupFilePath.EndsWith(".zip"))
        {
            backupFilePath += ".zip";
        }
        var backupFile = _fileService.GetFileInfo(backupFilePath);
        // A missing archive returns silently with no message.
        if (!backupFile.Exists)
        {
            return;
        }
        var result = await _dialogService.ShowMessage("Restore backup archive?",
            $"Restore data from {backupFile.Name}?\r\n\r\nThis will overwrite any existing data!", "Okay", "Cancel", true);
        if (result == MessageBoxDialogResult.Cancel)
        {
            return;
        }
        try
        {
            string restoreDirectory = _pathProvider.GetDeTokenizedPath(
                _pathProvider.GetDirectory("backup-to-restore").Path);
            // Only unpacks into the staging directory; the data directory is not touched here,
            // which is why the user is told to restart. Without an overwrite flag, this overload
            // throws when a file from the archive already exists in the staging directory, and
            // that error is shown below.
            ZipFile.ExtractToDirectory(backupFilePath, restoreDirectory);

        }
        catch (Exception ex)
        {
            await _dialogService.ShowMessage(
                "Error restoring backup",
                ex.Message, "Okay", "Cancel");
            return;
        }
        await _dialogService.ShowMessage(
            "Backup restored",
            $"Backup restore prepared successfully.\r\n\r\nYou must restart the application to finish the restoration.", "Okay", "Cancel");

    }

    /// <summary>
    /// True when a removable drive is attached, so the Eject command’s CanExecute tracks
    /// device plug/unplug via the poll.
    /// </summary>
    private bool CanEjectDrive() => _fileService.GetRemovableDrives().Length > 0;

    /// <summary>
    /// Backup-specific wrapper over the shared <see cref="DriveEject"/> flow. 
    /// Called by the user pressing the Eject button.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEjectDrive))]
    private async Task EjectDrive()
    {
        await Solsarel.M50.Desktop.ViewModels.DriveEject.EjectAsync(_fileService, _dialogService, _directoryDialogVmFactory);
        // Re-queries the drives so the button disables once the last removable drive is gone.
        EjectDriveCommand.NotifyCanExecuteChanged();
    }

    #endregion Commands
}
