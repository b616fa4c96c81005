/*
 * Backs up the application's data directory to a zip archive, stages a chosen archive for
 * restoration, and ejects removable drives. Each command is a CommunityToolkit relay command. It
 * opens a dialog through the dialog service, checks the dialog's result and selected path, then
 * does the file work and reports success or the exception message in a message box. Backup and
 * restore both open the file dialog in the de-tokenized "data" directory. Whether the eject
 * command is enabled depends on removable drives being present, and that is re-queried on
 * activation and after each eject.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Gui.Avalonia.Files;

namespace Solsarel.M50.Desktop.ViewModels
{
    public partial class DataBackupVm(
        IFileSystemPathProvider pathProvider,
        IDialogService dialogService,
        IFileService fileService,
        IFactory<FileDialogVm> fileDialogVmFactory,
        IFactory<DirectoryDialogVm> directoryDialogVmFactory
    ) : ViewModelBase
    {
        private readonly IFileSystemPathProvider _pathProvider = pathProvider;
        private readonly IDialogService _dialogService = dialogService;
        private readonly IFileService _fileService = fileService;
        private readonly IFactory<FileDialogVm> _fileDialogVmFactory = fileDialogVmFactory;
        private readonly IFactory<DirectoryDialogVm> _directoryDialogVmFactory = directoryDialogVmFactory;

        public override async Task OnActivatedAsync()
        {
            // Drives may have been plugged in or removed while the view was inactive, so the
            // generated EjectDriveCommand re-evaluates CanEjectDrive each time the view is
            // activated.
            EjectDriveCommand.NotifyCanExecuteChanged();

            await base.OnActivatedAsync();
        }

        /// <summary>
        /// The source generator exposes this as BackupDataCommand.
        /// </summary>
        [RelayCommand]
        private async Task BackupData()
        {
            var fileDialog = _fileDialogVmFactory.Create();
            fileDialog.Title = "Select backup destination";
            fileDialog.ExtensionFilters = [ ".zip" ];
            // This path is both the folder the dialog opens in and the directory that
            // CreateFromDirectory archives below.
            fileDialog.LocalProgramsRootDirectoryPath = _pathProvider.GetDeTokenizedPath(_pathProvider.GetDirectory("data").Path);
            // Suggested name uses local time: m50_backup_ followed by an eight-digit date, an
            // underscore and a six-digit time. The extension is added after the dialog closes.
            fileDialog.NameVm.Value = $"m50_backup_{DateTime.Now:yyyyMMdd_HHmmss}";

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

            // The chosen name may come back without an extension, so .zip is appended; a path
            // already ending in .zip is kept as is.
            if (!backupFilePath.EndsWith(".zip"))
            {
                backupFilePath += ".zip";
            }

            try
            {
                // CreateFromDirectory throws if the destination file already exists, among other
                // IO failures; any exception shows its message in place of the success dialog.
                ZipFile.CreateFromDirectory(fileDialog.LocalProgramsRootDirectoryPath, backupFilePath);
            }
            catch (Exception ex)
            {
                await _dialogService.ShowMessage("Error Creating Backup", ex.Message);
                return;
            }

            var backupFileInfo = _fileService.GetFileInfo(backupFilePath);

            await _dialogService.ShowMessage("Backup Successful", $"Backup archive written to {backupFileInfo.Name}");
        }

        /// <summary>
        /// Exposed as RestoreDataCommand. It does not touch the live data: it only unpacks the
        /// chosen archive into the staging directory after the user agrees.
        /// </summary>
        [RelayCommand]
        private async Task RestoreData()
        {
            var fileDialog = _fileDialogVmFactory.Create();
            fileDialog.Title = "Select backup archive to restore";
            fileDialog.ExtensionFilters = [ ".zip" ];
            fileDialog.LocalProgramsRootDirectoryPath = _pathProvider.GetDeTokenizedPath(_pathProvider.GetDirectory("data").Path);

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

            if (!backupFilePath.EndsWith(".zip"))
            {
                backupFilePath += ".zip";
            }

            var backupFileInfo = _fileService.GetFileInfo(backupFilePath);

            // A missing archive ends the command without any message.
            if (!backupFileInfo.Exists)
            {
                return;
            }

            // Any result other than Cancel from the yes/no prompt proceeds to extraction.
            if (await _dialogService.ShowMessage("Restore backup archive?", $"Restore data from {backupFileInfo.Name}?\r\n\r\nThis will overwrite any existing data!", yesNo: true) == MessageBoxDialogResult.Cancel)
            {
                return;
            }

            try
            {
                // Extract to restoration directory; this folder is picked up on app launch
                // to perform restoration.
                string restorationDirectoryPath = _pathProvider.GetDeTokenizedPath(_pathProvider.GetDirectory("backup-to-restore").Path);

                // The two-argument ExtractToDirectory throws if an extracted file already exists
                // in the target, so files staged by an earlier restore make this fail and show the
                // error message.
                ZipFile.ExtractToDirectory(backupFilePath, restorationDirectoryPath);
            }
            catch (Exception ex)
            {
                await _dialogService.ShowMessage("Error restoring backup", ex.Message);

                return;
            }

            await _dialogService.ShowMessage("Backup restored", "Backup restore prepared successfully.\r\n\r\nYou must restart the application to finish the restoration.");
        }

        /// <summary>
        /// Backs EjectDriveCommand's CanExecute, so the command is enabled only while at least one
        /// removable drive is reported.
        /// </summary>
        private bool CanEjectDrive()
        {
            return
                _fileService.GetRemovableDrives().Length > 0;
        }

        [RelayCommand(CanExecute = nameof(CanEjectDrive))]
        private async Task EjectDrive()
        {
            var removableDrives = _fileService.GetRemovableDrives();

            string? removableDrivePath;
            MessageBoxDialogResult result;

            // With exactly one drive the user just confirms it by name. Any other count, including
            // zero if drives changed after CanExecute ran, opens a directory dialog limited to
            // removable disks.
            if (removableDrives.Length == 1)
            {
                removableDrivePath = removableDrives[0].RootDirectory.FullName;

                result = await _dialogService.ShowMessage("Eject removable device", $"Eject {removableDrives[0].Name}?", yesNo: true);
            }
            else
            {
                var directoryDialog = _directoryDialogVmFactory.Create();
                directoryDialog.RemovableDisksOnly = true;
                directoryDialog.Title = "Select removable drive";

                await _dialogService.ShowDialogAsync(directoryDialog);

                result = directoryDialog.Result;
                removableDrivePath = directoryDialog.SelectedPath;
            }

            // Cancel from either the confirmation or the directory dialog stops before anything is
            // ejected.
            if (result == MessageBoxDialogResult.Cancel)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(removableDrivePath))
            {
                return;
            }

            _fileService.EjectRemovableDrive(removableDrivePath);

            await _dialogService.ShowMessage("Device ejected", "Removable drive ejected successfully.");

            // Ejecting may leave no removable drives, so the command's enabled state is re-queried
            // last.
            EjectDriveCommand.NotifyCanExecuteChanged();
        }
    }
}
