/*
 * Backup metadata: UTC creation time, trigger text and application version.
 */
namespace Solsarel.M50.Desktop.Backups;

public class AutoBackupManifest
{
    public DateTime CreatedUtc { get; init; }
    public required string Trigger { get; init; }
    public required string AppVersion { get; init; }
}
