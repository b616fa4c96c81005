using System;

namespace Solsarel.M50.Desktop.Backups;

/// <summary>
/// Metadata stored as <c>manifest.json</c> inside each auto-backup zip so the restore picker can
/// identify a backup's trigger, app version, and creation time.
/// Serialized with the default <see cref="System.Text.Json"/> options.
/// </summary>
public class AutoBackupManifest
{
    /// <summary>
    /// For legacy archives this holds the zip's last-write time in UTC, not the true backup time.
    /// </summary>
    public DateTime CreatedUtc { get; init; }
    public required string Trigger { get; init; }
    public required string AppVersion { get; init; }
}
