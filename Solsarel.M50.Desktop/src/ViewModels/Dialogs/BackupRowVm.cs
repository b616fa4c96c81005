/*
 * Wraps one AutoBackupArchive as a list row, exposing display strings drawn from its path and
 * manifest plus an observable IsSelected flag that BackupManagementVm watches to recount
 * selections.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Solsarel.M50.Desktop.Backups;
using System.IO;

namespace Solsarel.M50.Desktop.ViewModels.Dialogs;

public partial class BackupRowVm : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public AutoBackupArchive Archive { get; }

    public string BackupFilePath => Archive.BackupFilePath;
    public string FileName => Path.GetFileName(Archive.BackupFilePath);
    public BackupSource Source => Archive.Source;
    public string AppVersion => Archive.Manifest.AppVersion;
    /// <summary>
    /// The manifest's UTC time is shown in local time as, for example, "2024-03-05 14:07".
    /// </summary>
    public string CreatedDisplay => Archive.Manifest.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    public string TypeLabel => FormatType(Archive.Manifest.Trigger);
    /// <summary>
    /// Non-device rows use the archive's own label and fall back to "USB drive" when that label is
    /// null.
    /// </summary>
    public string SourceLabel => Source == BackupSource.OnDevice ? "On device" : Archive.SourceLabel ?? "USB drive";

    public BackupRowVm(AutoBackupArchive archive)
    {
        Archive = archive;
    }

    /// <summary>
    /// "PreAppUpdate" is shown as "Automatic"; any trigger not listed is shown unchanged.
    /// </summary>
    private static string FormatType(string trigger) => trigger switch
    {
        "Manual" => "Manual",
        "PreAppUpdate" => "Automatic",
        "Legacy" => "Legacy",
        _ => trigger
    };
}
