/*
 * Builds the list of restorable backups from zip files in an auto-backups folder under the data
 * directory and from the top level of each removable drive's root. A zip is kept only if
 * TryReadManifestAsync yields a manifest. That manifest is either read from the zip's
 * manifest.json or built for older archives that hold the database file at its data-relative path.
 * A failure while scanning one drive is logged and that drive is skipped. Results from both
 * sources are merged and returned newest first.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Solsarel.Core.Files;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Solsarel.M50.Desktop.Backups;

/// <summary>
/// The keyed "system" file service reads the on-device folder, and the unkeyed one supplies the
/// removable drives.
/// </summary>
public class AutoBackupListReader(
    IFileSystemPathProvider pathProvider,
    [FromKeyedServices("system")]
    IFileService systemFileService,
    IFileService userFileService,
    ILogger<AutoBackupListReader> logger) : IAutoBackupListReader
{
    private const string ZipExtension = ".zip";

    public async Task<IReadOnlyList<AutoBackupArchive>> ReadAllAsync(
        CancellationToken cancellationToken = default)
    {
        var results = new List<AutoBackupArchive>();

        var sha = pathProvider.GetDeTokenizedPath(pathProvider.GetDirectory("data").Path);
        var shaDb = pathProvider.GetPathForFile("db").Path;
        // Zip entry names use forward slashes, so the database path relative to the data directory
        // is normalised; for example data\db\main.db relative to data becomes db/main.db.
        var dbRelative = Path.GetRelativePath(sha, shaDb).Replace(Path.DirectorySeparatorChar, '/');

        var autoBackupPath = Path.Combine(sha, "auto-backups");

        // A missing on-device folder is not an error, and the scan goes straight on to removable
        // drives.
        if (systemFileService.DirectoryExists(autoBackupPath))
        {
            foreach (var zipFile in systemFileService.EnumerateFiles(autoBackupPath, new[] { ZipExtension }))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var manifest = await TryReadManifestAsync(zipFile.FullName, dbRelative);
                if (manifest is null)
                {
                    continue;
                }

                results.Add(new AutoBackupArchive(
                    zipFile.FullName,
                    manifest,
                    BackupSource.OnDevice,
                    SourceLabel: null));
            }
        }

        var drives = userFileService.GetRemovableDrives();

        foreach (var drive in drives)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var root = drive.RootDirectory;
                // Drives without an existing root are skipped without logging.
                if (!root.Exists)
                {
                    continue;
                }

                var files = root.EnumerateFiles("*.zip", SearchOption.TopDirectoryOnly);
                foreach (var zipFile in files)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var manifest = await TryReadManifestAsync(zipFile.FullName, dbRelative);
                    if (manifest is null)
                    {
                        continue;
                    }

                    results.Add(new AutoBackupArchive(
                        zipFile.FullName,
                        manifest,
                        BackupSource.Removable,
                        drive.Name));
                }
            }
            catch (Exception ex)
            {
                // Archives already added from this drive before the failure stay in the results;
                // only the rest of the drive is abandoned.
                logger.LogWarning(ex, "Failed to scan removable drive {Drive} for backups",
                    drive.Name);
            }
        }

        // Legacy archives take part in this sort through the zip's last write time.
        return results
            .OrderByDescending(a => a.Manifest.CreatedUtc)
            .ToList();
    }

    /// <summary>
    /// Returns null for anything it does not recognise as a backup, including unreadable zips and
    /// malformed JSON, because the catch swallows every exception.
    /// </summary>
    private static async Task<AutoBackupManifest?> TryReadManifestAsync(
        string zipPath,
        string dbRelative)
    {
        try
        {
            await using var stream = File.OpenRead(zipPath);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);

            var manifestEntry = archive.GetEntry("manifest.json");
            if (manifestEntry is not null)
            {
                await using var entryStream = manifestEntry.Open();
                using var reader = new StreamReader(entryStream);
                var json = await reader.ReadToEndAsync();
                var manifest = JsonSerializer.Deserialize<AutoBackupManifest>(json);

                // A manifest.json holding JSON null deserializes to null and falls through to the
                // database-entry check.
                if (manifest is not null)
                {
                    return manifest;
                }
            }

            var dbEntry = archive.GetEntry(dbRelative);
            if (dbEntry is null)
            {
                return null;
            }

            // Archives without a usable manifest take the zip file's last write time as their
            // creation time.
            return new AutoBackupManifest
            {
                CreatedUtc = File.GetLastWriteTimeUtc(zipPath),
                Trigger = "Legacy",
                AppVersion = "Unknown"
            };
        }
        catch
        {
            return null;
        }
    }
}
