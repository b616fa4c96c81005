namespace Solsarel.M50.Desktop.Backups;

/// <summary>
/// Where a device backup was found.
/// </summary>
public enum BackupSource
{
    OnDevice,
    Removable
}
