namespace Solsarel.M50.Desktop.Backups;

/// <summary>
/// Writes a full device backup archive and returns its path.
/// </summary>
public interface IAutoBackupService
{
    Task<string> CreateBackupAsync(string trigger, CancellationToken ct = default);
}
