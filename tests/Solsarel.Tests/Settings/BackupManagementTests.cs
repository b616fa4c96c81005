/*
 * Builds a data folder holding machine/appSettings.json and registers the paths the backup service
 * reads. BackupManagementVm then makes a manual backup, which must appear as one row with its type
 * and app version. Restoring that row copies its files into the staging folder and asks for a
 * restart, recorded by RecordingApplicationControl. Each test instance works in its own temp
 * folder, which Dispose deletes.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Data;
using Solsarel.Gui.Avalonia.SingleWindowApplication;
using Solsarel.M50.Desktop;
using Solsarel.M50.Desktop.Backups;
using Solsarel.M50.Desktop.ViewModels.Dialogs;

namespace Solsarel.Tests.Settings;

/// <summary>
/// About's backup dialog: a backup made now is listed, and restoring it stages its files for the next
/// start and asks for a restart.
/// </summary>
public sealed class BackupManagementTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory adds a unique suffix to the prefix, so test instances never share a
    /// folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("settings-backups").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task BackupMadeIsListedThenStagedForRestore()
    {
        var data = Path.Combine(_dir, "data");
        Directory.CreateDirectory(Path.Combine(data, "machine"));
        File.WriteAllText(Path.Combine(data, "machine", "appSettings.json"), "{}");
        var staging = Path.Combine(_dir, "backup-to-restore");
        // Everything the backup and restore touch is resolved through these registrations. The db
        // path names a file that is never created here.
        var paths = new M50FileSystemPathProvider { DefaultPathItem = new FileSystemPathProviderItem { Path = data } };
        paths.RegisterDirectory("data", data, true);
        paths.RegisterDirectory("backup-to-restore", staging, false);
        paths.RegisterFilePath("db", Path.Combine(data, "machine", "m50.db"));
        var files = new LinuxFileService(NullLogger<LinuxFileService>.Instance);
        // The row's AppVersion is read back as "2.4.1" from this object.
        var backups = new AutoBackupService(paths, files,
            new M50ApplicationVersionInformation { ApplicationVersion = "2.4.1", RequiredFirmwareVersion = "1.5.0", ChangeLog = "" },
            new DbDataProviderManager(), NullLogger<AutoBackupService>.Instance);
        var control = new RecordingApplicationControl();
        var vm = new BackupManagementVm(backups,
            new AutoBackupListReader(paths, files, files, NullLogger<AutoBackupListReader>.Instance),
            new OkayDialogService(), files, paths, control, null!);

        await vm.BackupNowCommand.ExecuteAsync(null);

        // Assert.Single fails on zero rows or on more than one.
        var row = Assert.Single(vm.Rows);
        Assert.Equal("Manual", row.TypeLabel);
        Assert.Equal("2.4.1", row.AppVersion);

        row.IsSelected = true;
        await vm.RestoreCommand.ExecuteAsync(null);

        // The file lands at the same relative path under staging with the same content.
        Assert.Equal("{}", File.ReadAllText(Path.Combine(staging, "machine", "appSettings.json")));
        Assert.True(control.RestartRequested);
    }

    /// <summary>
    /// Dialogs close at once and every message answers Okay, so the restore's confirmation goes
    /// through without input.
    /// </summary>
    private sealed class OkayDialogService : IDialogService
    {
        public Task ShowDialogAsync(DialogViewModelBase viewModel) => Task.CompletedTask;

        public Task<MessageBoxDialogResult> ShowMessage(string title, string message, string okayText = "Okay",
            string cancelText = "Cancel", bool cancelVisible = false) => Task.FromResult(MessageBoxDialogResult.Okay);
    }

    /// <summary>
    /// Only a restart request is recorded. Exit and shutdown do nothing here.
    /// </summary>
    private sealed class RecordingApplicationControl : IApplicationControl
    {
        public bool RestartRequested { get; private set; }
        public void ProgramExit() { }
        public void Shutdown() { }
        public bool CanShutdown() => false;
        public void ProgramRestart() => RestartRequested = true;
    }
}
