/*
 * Lists backup archives for the operator to pick from and stages a restore of the chosen one.
 * OnActivatedAsync reloads Backups from the reader and preselects the first entry. Each selection
 * change re-evaluates whether the restore command is enabled. RestoreSelected asks for
 * confirmation and requires an active data provider. It then stages the backup into the
 * "backup-to-restore" directory, closes with Okay and restarts the program. Cancel closes with
 * Cancel and does nothing else.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Data;
using Solsarel.Domain.Exchange.Csv;
using Solsarel.Gui.Avalonia.SingleWindowApplication;

namespace Solsarel.M50.Desktop.ViewModels.Dialogs;

public partial class ImportRestoreVm : DialogViewModelBase
{
    private readonly IBackupListReader _backupListReader;
    private readonly IDialogService _dialogService;
    private readonly IDbDataProviderManager _dbDataProviderManager;
    private readonly IFileSystemPathProvider _pathProvider;
    private readonly IApplicationControl _applicationControl;
    private readonly IFileService _fileService;

    /// <summary>
    /// Keeps its default until a command sets it, and becomes Okay only after staging succeeds.
    /// </summary>
    public MessageBoxDialogResult Result { get; private set; }

    /// <summary>The available backups, newest as listed by the reader.</summary>
    public ObservableCollection<BackupListEntryVm> Backups { get; } = new();

    [ObservableProperty]
    private BackupListEntryVm? _selectedBackup;

    /// <summary>
    /// True when <see cref="IBackupListReader"/> returns zero backups.
    /// </summary>
    [ObservableProperty]
    private bool _isEmpty;

    public ImportRestoreVm(
        IBackupListReader backupListReader,
        IDialogService dialogService,
        IDbDataProviderManager dbDataProviderManager,
        IFileSystemPathProvider pathProvider,
        IApplicationControl applicationControl,
        IFileService fileService)
    {
        _backupListReader = backupListReader;
        _dialogService = dialogService;
        _dbDataProviderManager = dbDataProviderManager;
        _pathProvider = pathProvider;
        _applicationControl = applicationControl;
        _fileService = fileService;
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        // Clearing first means a repeated activation replaces the list instead of appending
        // duplicates.
        Backups.Clear();
        var list = await _backupListReader.ReadAllAsync();
        foreach (var archive in list)
        {
            Backups.Add(new BackupListEntryVm(archive));
        }
        IsEmpty = Backups.Count == 0;
        // Preselecting the first entry enables restore at once, while an empty list leaves the
        // selection null and the command disabled.
        SelectedBackup = Backups.Count > 0 ? Backups[0] : null;
        // An explicit notify is needed because the generated change hook does not fire when the
        // selection keeps the same value, for example null to null.
        RestoreSelectedCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedBackupChanged(BackupListEntryVm? value)
    {
        RestoreSelectedCommand.NotifyCanExecuteChanged();
    }

    private bool CanRestore() => SelectedBackup is not null;

    [RelayCommand(CanExecute = nameof(CanRestore))]
    private async Task RestoreSelected()
    {
        var selected = SelectedBackup;
        // Guards against the command running after the selection was cleared.
        if (selected is null)
            return;

        // 1) Confirm via a Cancel/Okay MessageBox.
        var confirm = await _dialogService.ShowMessage(
            title: "Restore Backup?",
            message: $"This will overwrite current data with the backup from {selected.CreatedDisplay} ({selected.KindLabel}).\r\n\r\nThe application must restart to complete the restore. Proceed?",
            okayText: "Okay",
            cancelText: "Cancel",
            cancelVisible: true);
        // Only an explicit Cancel aborts, so any other dialog result goes on to the restore.
        if (confirm == MessageBoxDialogResult.Cancel)
            return;

        var provider = _dbDataProviderManager.ActiveDbDataProvider;
        if (provider is null)
        {
            await _dialogService.ShowMessage(
                title: "Restore Failed",
                message: "No active data provider is configured.",
                okayText: "Okay",
                cancelText: "Cancel",
                cancelVisible: false);
            return;
        }

        // 2) Stage the restore into the backup-to-restore directory.
        try
        {
            // The configured directory path is de-tokenized into a real path before the provider
            // receives it.
            var directory = _pathProvider.GetDeTokenizedPath(
                _pathProvider.GetDirectory("backup-to-restore").Path);
            await provider.RestoreDatabaseAsync(selected.BackupFilePath, directory);
        }
        catch (Exception ex)
        {
            // On any failure the dialog stays open with Result unchanged, so the operator can
            // choose another backup or cancel.
            await _dialogService.ShowMessage(
                title: "Restore Failed",
                message: _fileService.Problem(ex),
                okayText: "Okay",
                cancelText: "Cancel",
                cancelVisible: false);
            return;
        }

        await _dialogService.ShowMessage(
            title: "Backup Staged",
            message: "The backup has been staged. The application will now restart to complete the restore.",
            okayText: "Okay",
            cancelText: "Cancel",
            cancelVisible: false);

        Result = MessageBoxDialogResult.Okay;
        CloseDialog();

        // The restart comes last, after the dialog has closed with Result already set to Okay.
        _applicationControl.ProgramRestart();
    }

    [RelayCommand]
    private void CancelSelected()
    {
        Result = MessageBoxDialogResult.Cancel;
        CloseDialog();
    }
}
