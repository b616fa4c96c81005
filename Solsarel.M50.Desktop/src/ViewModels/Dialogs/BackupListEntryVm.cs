/*
 * Wraps one backup archive for display in a list and exposes its manifest fields as ready-made
 * strings: a plural kind label, a local creation time and a one-line summary of counts.
 */
using Solsarel.Domain.Exchange.Csv;

namespace Solsarel.M50.Desktop.ViewModels.Dialogs;

public class BackupListEntryVm
{
    public BackupArchive Archive { get; }
    public string BackupFilePath => Archive.BackupFilePath;
    public BackupManifest Manifest => Archive.Manifest;

    public string KindLabel => FormatKind(Manifest.EntityKind);
    public string SourceFileName => Manifest.SourceFileName;
    public BackupSummary Summary => Manifest.Summary;
    /// <summary>
    /// Converts the stored UTC time to the machine's local zone, shown to the minute on a 24-hour
    /// clock.
    /// </summary>
    public string CreatedDisplay => Manifest.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    public string SummaryLine => $"Created {Summary.Created} • Updated {Summary.Updated} • Deleted {Summary.Deleted}";

    public BackupListEntryVm(BackupArchive archive)
    {
        Archive = archive;
    }

    /// <summary>
    /// Unrecognised kinds are shown unchanged.
    /// </summary>
    private static string FormatKind(string kind) => kind switch
    {
        "Material" => "Materials",
        "MaterialProfile" => "Profiles",
        "DieSet" => "Die Sets",
        _ => kind
    };
}
