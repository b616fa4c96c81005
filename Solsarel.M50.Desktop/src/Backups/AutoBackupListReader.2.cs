using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Solsarel.Core.Files;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Solsarel.M50.Desktop.Backups;

/// <summary>
/// Enumerates local + removable-drive backup zips and reads the manifest stored in each one.
/// Zips without a manifest but with the database entry are synthesized as
/// <c>Trigger = "Legacy"</c> so pre-manifest backups stay browsable.
/// </summary>
public class AutoBackupListReader : IAutoBackupListReader
{
    private const string ZipExtension = ".zip";

    private readonly IFileSystemPathProvider _pathProvider;
    private readonly IFileService _systemFileService;
    private readonly IFileService _userFileService;
    private readonly ILogger<AutoBackupListReader> _logger;

    public AutoBackupListReader(
        IFileSystemPathProvider pathProvider,
        [FromKeyedServices("system")] IFileService systemFileService,
        IFileService userFileService,
        ILogger<AutoBackupListReader> logger)
    {
        _pathProvider = pathProvider;
        _systemFileService = systemFileService;
        _userFileService = userFileService;
        _logger = logger;
    }

    public async Task<IReadOnlyList<AutoBackupArchive>> ReadAllAsync(CancellationToken cancellationToken = default)
    {
        var results = new List<AutoBackupArchive>();
        // The data directory path may hold tokens, so it is resolved before use.
        var dataRoot = _pathProvider.GetDeTokenizedPath(
            ((FileSystemPathProviderItem)_pathProvider.GetDirectory("data")).Path);
        var dbAbsolute = _pathProvider.GetPathForFile("db").Path;
        // Zip entry names use forward slashes, so the database path relative to the data root is
        // normalised to '/' to look it up inside archives.
        var dbRelative = Path.GetRelativePath(dataRoot, dbAbsolute).Replace(Path.DirectorySeparatorChar, '/');

        var localDir = Path.Combine(dataRoot, "auto-backups");
        if (_systemFileService.DirectoryExists(localDir))
        {
            // Archives with no readable manifest and no database entry are left out of the list.
            foreach (var zipFile in _systemFileService.EnumerateFiles(localDir, ZipExtension))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var manifest = await TryReadManifestAsync(zipFile.FullName, dbRelative);
                if (manifest != null)
                    results.Add(new AutoBackupArchive(zipFile.FullName, manifest, BackupSource.OnDevice, null));
            }
        }

        foreach (var drive in _userFileService.GetRemovableDrives())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A failure on one removable drive is logged and skipped so other drives and local
            // backups are still listed.
            try
            {
                var root = drive.RootDirectory;
                if (!root.Exists) continue;
                foreach (var zipFile in root.EnumerateFiles("*.zip", SearchOption.TopDirectoryOnly))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var manifest = await TryReadManifestAsync(zipFile.FullName, dbRelative);
                    if (manifest != null)
                        results.Add(new AutoBackupArchive(zipFile.FullName, manifest, BackupSource.Removable, drive.Name));
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to scan removable drive {Drive} for backups", drive.Name);
            }
        }

        // Newest first; legacy archives sort by the zip file's last-write time.
        return results.OrderByDescending(a => a.Manifest.CreatedUtc).ToList();
    }

    /// <summary>
    /// Reads the manifest stored inside the zip at entry name <c>manifest.json</c>. If no
    /// such entry exists but the archive contains the canonical <c>db</c> entry, we
    /// synthesize a legacy-era manifest from the file's last-write time so old backups stay
    /// browsable. Archives that lack both an inner manifest and the <c>db</c> entry are
    /// treated as non-SOLSAREL and return <c>null</c>.
    /// </summary>
    private static async Task<AutoBackupManifest?> TryReadManifestAsync(string zipPath, string dbRelative)
    {
        try
        {
            await using var stream = File.OpenRead(zipPath);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            var manifestEntry = archive.GetEntry("manifest.json");
            if (manifestEntry != null)
            {
                // The entry stream is disposed explicitly in the finally block so it is released
                // even if reading or deserializing throws.
                var entryStream = manifestEntry.Open();
                try
                {
                    using var reader = new StreamReader(entryStream, Encoding.UTF8);
                    var text = await reader.ReadToEndAsync();
                    var manifest = JsonSerializer.Deserialize<AutoBackupManifest>(text);
                    // A manifest that deserializes to null falls through to the legacy check
                    // instead of being returned.
                    if (manifest != null) return manifest;
                }
                finally
                {
                    await entryStream.DisposeAsync();
                }
            }

            // Without a manifest, the database entry is what marks the zip as one of this
            // program's backups.
            if (archive.GetEntry(dbRelative) == null) return null;

            return new AutoBackupManifest
            {
                CreatedUtc = File.GetLastWriteTimeUtc(zipPath),
                Trigger = "Legacy",
                AppVersion = "Unknown",
            };
        }
        catch
        {
            // Unreadable/corrupt zip, or the inner file is still locked (e.g. a parallel
            // reader is open). Skip this archive and keep scanning.
            return null;
        }
    }
}
