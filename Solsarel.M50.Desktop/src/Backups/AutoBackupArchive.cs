/*
 * Record that pairs a backup zip's path with its manifest, its origin and an optional drive label.
 */
namespace Solsarel.M50.Desktop.Backups;

public sealed record AutoBackupArchive(
    string BackupFilePath,
    AutoBackupManifest Manifest,
    BackupSource Source,
    string? SourceLabel);
