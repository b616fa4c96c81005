namespace Solsarel.M50.Desktop.Backups;

/// <summary>
/// Lists the device backup archives on the device and on removable drives.
/// </summary>
public interface IAutoBackupListReader
{
    Task<IReadOnlyList<AutoBackupArchive>> ReadAllAsync(CancellationToken ct = default);
}
