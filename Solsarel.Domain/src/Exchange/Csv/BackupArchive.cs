namespace Solsarel.Domain.Exchange.Csv;

/// <summary>
/// An import backup (<c>.bak</c>) and the manifest read from the <c>.bak.json</c> beside it.
/// </summary>
public record BackupArchive(string BackupFilePath, BackupManifest Manifest);
