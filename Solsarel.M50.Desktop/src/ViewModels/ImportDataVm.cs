/*
 * Backs the data-import screen. It holds the chosen import category from three fixed labels, an
 * ImportProgress value that is reset on each activation, and a command to eject a removable drive.
 * That command is enabled only while the file service reports a removable drive. It asks about a
 * lone drive directly, otherwise lets the user pick one in a directory dialog, and reports failure
 * or success in message boxes. ProgressChanged posts progress values onto the Avalonia UI thread.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Data.Imports;
using Solsarel.Gui.Avalonia.Files;
using System.Diagnostics.CodeAnalysis;

namespace Solsarel.M50.Desktop.ViewModels
{
    public partial class ImportDataVm : ViewModelBase
    {
        /// <summary>
        /// The constructor selects the first label as the default.
        /// </summary>
        public string[] AvailableImportTypes { get; } = ["Die Sets", "Materials", "Profiles"];

        private readonly IDialogService _dialogService;
        private readonly IFileService _fileService;
        private readonly IFileSystemPathProvider _pathProvider;
        private readonly IFactory<FileDialogVm> _fileDialogVmFactory;
        private readonly IFactory<DirectoryDialogVm> _directoryDialogVmFactory;

        [ObservableProperty]
        private string _selectedImportType;

        [ObservableProperty]
        private int _importProgress;

        public ImportDataVm(IDialogService dialogService, IFileService fileService, IFileSystemPathProvider pathProvider, IFactory<FileDialogVm> fileDialogVmFactory, IFactory<DirectoryDialogVm> directoryDialogVmFactory)
        {
            _dialogService = dialogService;
            _fileService = fileService;
            _pathProvider = pathProvider;
            _fileDialogVmFactory = fileDialogVmFactory;
            _directoryDialogVmFactory = directoryDialogVmFactory;

            SelectedImportType = AvailableImportTypes[0];
        }

        public override async Task OnActivated()
        {
            await base.OnActivated();
            // Reset so progress from an earlier run is not shown when the screen returns.
            ImportProgress = 0;
        }

        private bool CanEjectDrive()
        {
            // The toolkit re-evaluates this only when NotifyCanExecuteChanged is raised, which
            // happens here only after a successful eject.
            return _fileService.GetRemovableDrives().Length > 0;
        }

        [RelayCommand(CanExecute = nameof(CanEjectDrive))]
        private async Task EjectDrive()
        {
            DriveInfo[] removableDrives = _fileService.GetRemovableDrives();

            // If there's only a single removable drive, just ask to eject it.
            string removableDrivePath;
            MessageBoxDialogResult ejectChoice;
            // With zero drives the code falls to the directory-dialog branch, though the
            // CanExecute check normally stops the command from running then.
            if (removableDrives.Length == 1)
            {
                removableDrivePath = removableDrives[0].RootDirectory.FullName;
                ejectChoice = await _dialogService.ShowMessage("Eject removable device", $"Eject {removableDrives[0].Name}?", true);
            }
            else
            {
                DirectoryDialogVm directoryDialog = _directoryDialogVmFactory.Create();
                directoryDialog.RemovableDisksOnly = true;
                directoryDialog.Title = "Select removable drive";
                await _dialogService.ShowDialogAsync(directoryDialog);
                ejectChoice = directoryDialog.Result;
                removableDrivePath = directoryDialog.SelectedPath;
            }

            // Cancel from either the message box or the directory dialog stops the command.
            if (ejectChoice == MessageBoxDialogResult.Cancel)
            {
                return;
            }

            // An empty selection ends the command without a message.
            if (string.IsNullOrWhiteSpace(removableDrivePath))
            {
                return;
            }

            try
            {
                _fileService.EjectRemovableDrive(removableDrivePath);
            }
            catch (Exception ex)
            {
                // The exception text is shown as is, and the command's enabled state is not
                // re-evaluated on this path.
                await _dialogService.ShowMessage("Eject failed", ex.Message, false);
                return;
            }
            await _dialogService.ShowMessage("Device ejected", $"Removable drive ejected successfully.", false);
            // Re-checking after the eject disables the command if no removable drive is left.
            EjectDriveCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Post only queues the update, so ImportProgress changes after this returns.
        /// </summary>
        private void ProgressChanged(int obj) => Dispatcher.UIThread.Post(new Action(() => { ImportProgress = obj; }));
    }
}
