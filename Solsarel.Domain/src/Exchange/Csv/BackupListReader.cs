using System.Text;
using System.Text.Json;
using Solsarel.Core.Files;
using Solsarel.Data;
using Microsoft.Extensions.DependencyInjection;
using Path = System.IO.Path;

namespace Solsarel.Domain.Exchange.Csv;

/// <summary>
/// Reads the <c>backups/</c> subdirectory and returns only those file pairs where
/// both the manifest <c>.bak.json</c> and the corresponding <c>.bak</c> database file
/// are present on disk.  Unpaired files on either side are silently excluded.
/// </summary>
/// <remarks>
/// The manifest <c>CreatedUtc</c> is the authoritative timestamp; filesystem
/// last-modified dates are not used.  Results are returned newest-first.
/// </remarks>
public class BackupListReader : IBackupListReader
{
    private readonly IDbDataProviderManager _dbDataProviderManager;
    private readonly IFileService _systemFileService;

    /// <summary>
    /// Initializes a new instance of <see cref="BackupListReader"/>.
    /// </summary>
    /// <param name="dbDataProviderManager">The database provider manager used to locate backup files.</param>
    /// <param name="systemFileService">Filesystem service for directory listing and file reads.</param>
    public BackupListReader(
        IDbDataProviderManager dbDataProviderManager,
        [FromKeyedServices("system")] IFileService systemFileService)
    {
        _dbDataProviderManager = dbDataProviderManager;
        _systemFileService = systemFileService;
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<BackupArchive>> ReadAllAsync(
        CancellationToken cancellationToken = default)
    {
        // 1. Resolve backup directory.
        var dbFilePath = _dbDataProviderManager.ActiveDbDataProvider?.GetDatabaseFilePath();
        // A provider that is missing or returns no path yields an empty list rather than an
        // exception, so callers can always render the result.
        var dbDirectory = !string.IsNullOrEmpty(dbFilePath)
            ? Path.GetDirectoryName(dbFilePath)
            : null;

        if (string.IsNullOrEmpty(dbDirectory))
        {
            return Array.Empty<BackupArchive>();
        }

        var backupDir = Path.Combine(dbDirectory, "backups");

        // A database that has never been backed up has no backups folder; that is treated as an
        // empty list, not an error.
        if (!_systemFileService.DirectoryExists(backupDir))
        {
            return Array.Empty<BackupArchive>();
        }

        // 2. Enumerate .json files that end with the manifest qualifier.
        var results = new List<BackupArchive>();

        // The extension filter alone would also return unrelated JSON files, so the name must end
        // in ".bak.json" to count as a manifest.
        var manifestFiles = _systemFileService
            .EnumerateFiles(backupDir, new[] { ".json" })
            .Where(f => f.Name.EndsWith(
                ".bak.json",
                StringComparison.OrdinalIgnoreCase));

        foreach (var manifestFile in manifestFiles)
        {
            // Cancellation is checked once per manifest, so a long listing stops between files and
            // never leaves a partly read manifest in the results.
            cancellationToken.ThrowIfCancellationRequested();

            // 3. Parse the manifest.
            BackupManifest? manifest;
            try
            {
                var manifestJson = await _systemFileService
                    .ReadAllTextAsync(manifestFile.FullName, Encoding.UTF8);

                // Deserialize returns null for a JSON "null" literal instead of throwing, which is
                // why the null check below is still needed.
                manifest = JsonSerializer.Deserialize<BackupManifest>(manifestJson);
            }
            catch
            {
                // Corrupt or unreadable manifests are silently skipped.
                continue;
            }

            if (manifest is null)
            {
                continue;
            }

            // 4. Derive the expected payload path from the manifest path.
            var manifestPath = manifestFile.FullName;
            // Stripping ".json" pairs "x.bak.json" with "x.bak"; the pairing comes from the file
            // name, not from the manifest's DbFileName.
            var payloadPath = manifestPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                ? manifestPath.Substring(0, manifestPath.Length - ".json".Length)
                : manifestPath;

            // 5. Both halves must exist — skip anything that is unpaired.
            if (_systemFileService.FileExists(payloadPath))
            {
                // A manifest whose .bak payload is gone is dropped here, so every returned archive
                // points at a payload that existed when it was listed.
                results.Add(new BackupArchive(payloadPath, manifest));
            }
        }

        // 6. Sort by manifest CreatedUtc, newest first.
        return results.OrderByDescending(a => a.Manifest.CreatedUtc).ToList();
    }
}
