/*
 * Creates a zip of everything under the resolved "data" directory, skipping the backup folder
 * itself, and adds a JSON manifest that records the creation time, trigger and app version.
 * CreateBackupAsync drives the work: for a pre-update trigger it first deletes older backups whose
 * manifest, read through TryReadTriggerAsync, names the same trigger. It then streams files from
 * EnumerateBackupFiles into a new archive, writes the manifest last and returns the zip path. On
 * any failure the partial zip is removed and the exception is rethrown.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Solsarel.Core.Files;
using Solsarel.Core.Updates;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using CompressionLevel = System.IO.Compression.CompressionLevel;

namespace Solsarel.M50.Desktop.Backups;

public class AutoBackupService(
    IFileSystemPathProvider pathProvider,
    [FromKeyedServices("system")] Solsarel.Core.Files.IFileService systemFileService,
    IApplicationVersion applicationVersion,
    ILogger<AutoBackupService> logger) : IAutoBackupService
{
    public const string AutoBackupDirectoryName = "auto-backups";
    public const string TriggerManual = "Manual";
    public const string TriggerPreAppUpdate = "PreAppUpdate";
    public const string ManifestEntryName = "manifest.json";
    private const string ZipExtension = ".zip";

    public async Task<string> CreateBackupAsync(string trigger, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(trigger);
        var rootPath = pathProvider.GetDeTokenizedPath(pathProvider.GetDirectory("data").Path);
        var autoBackupDir = Path.Combine(rootPath, AutoBackupDirectoryName);

        if (systemFileService.DirectoryExists(autoBackupDir))
        {
            // The comparison ignores case, so "preappupdate" also prunes. Manual backups are never
            // deleted here.
            if (string.Equals(trigger, TriggerPreAppUpdate, StringComparison.OrdinalIgnoreCase))
            {
                foreach (var existing in systemFileService.EnumerateFiles(autoBackupDir, ZipExtension))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A zip that cannot be opened, has no manifest or has unparseable JSON yields
                    // null and is kept, so only recognised pre-update backups are removed.
                    var existingTrigger = await TryReadTriggerAsync(existing.FullName);
                    if (existingTrigger is not null && string.Equals(existingTrigger, TriggerPreAppUpdate, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            systemFileService.DeleteFile(existing.FullName);
                        }
                        catch (Exception ex)
                        {
                            // A delete failure is only logged; the new backup still gets created.
                            logger.LogWarning(ex, "Failed to remove prior pre-update backup {Path}", existing.FullName);
                        }
                    }
                }
            }
        }
        else
        {
            // A freshly created directory holds no earlier backups, so there is nothing to prune.
            systemFileService.CreateDirectory(autoBackupDir);
        }

        // Milliseconds keep names distinct for backups made in the same second. The invariant
        // culture keeps digits and separators fixed.
        var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss-fff", System.Globalization.CultureInfo.InvariantCulture);
        // Version "1.2.3" becomes "1_2_3", which gives a name like
        // "m50_backup_1_2_3_<timestamp>.zip".
        var versionTag = (applicationVersion.ApplicationVersion ?? "unknown").Replace('.', '_');
        var zipPath = Path.Combine(autoBackupDir, $"m50_backup_{versionTag}_{timestamp}{ZipExtension}");
        var manifest = new AutoBackupManifest
        {
            CreatedUtc = DateTime.UtcNow,
            Trigger = trigger,
            AppVersion = applicationVersion.ApplicationVersion ?? "unknown",
        };

        try
        {
            // FileMode.Create overwrites any file with the same name. The using declarations close
            // the entry, the archive and then the stream when the try block exits, before the
            // catch runs. The catch can therefore delete a closed file.
            await using var zipStream = File.Open(zipPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
            using var archive = new ZipArchive(zipStream, ZipArchiveMode.Create);
            // Enumeration is lazy, so directory I/O errors surface inside this loop and reach the
            // cleanup catch.
            foreach (var (file, entry) in EnumerateBackupFiles(rootPath, autoBackupDir))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Skip our own manifest entry by name; we write it last.
                if (string.Equals(entry, ManifestEntryName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                archive.CreateEntryFromFile(file, entry, CompressionLevel.Fastest);
            }

            var manifestEntry = archive.CreateEntry(ManifestEntryName, CompressionLevel.Fastest);
            await using var entryStream = manifestEntry.Open();
            var json = JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions { WriteIndented = true });
            await entryStream.WriteAsync(json, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to create backup zip at {Path}", zipPath);
            try
            {
                systemFileService.DeleteFile(zipPath);
            }
            catch
            {
                // best-effort cleanup on failure
            }
            // A bare throw keeps the original stack trace for the caller.
            throw;
        }

        return zipPath;
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack instead of recursion. Each file is yielded
    /// with its root-relative path using '/' separators, so "&lt;root&gt;/sub/a.txt" gives
    /// "sub/a.txt".
    /// </summary>
    private static IEnumerable<(string absolute, string relative)> EnumerateBackupFiles(string rootPath, string autoBackupDir)
    {
        var rootFull = Path.GetFullPath(rootPath);
        var skipFull = Path.GetFullPath(autoBackupDir);
        var stack = new Stack<string>();
        stack.Push(rootFull);

        while (stack.Count > 0)
        {
            var current = stack.Pop();
            foreach (var dir in Directory.EnumerateDirectories(current))
            {
                // Matching the backup directory by full path, ignoring case, keeps it off the
                // stack. Its contents are therefore never visited and never zipped into the new
                // backup.
                if (string.Equals(Path.GetFullPath(dir), skipFull, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                stack.Push(dir);
            }

            foreach (var file in Directory.EnumerateFiles(current))
            {
                var rel = Path.GetRelativePath(rootFull, file).Replace(Path.DirectorySeparatorChar, '/');
                yield return (file, rel);
            }
        }
    }

    /// <summary>
    /// Returns the manifest's trigger, or null when the file or its manifest cannot be read.
    /// Callers treat null as "leave it alone".
    /// </summary>
    private async Task<string?> TryReadTriggerAsync(string zipPath)
    {
        try
        {
            await using var stream = File.OpenRead(zipPath);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            var entry = archive.GetEntry(ManifestEntryName);
            if (entry is null)
            {
                return null;
            }
            await using var entryStream = entry.Open();
            using var reader = new StreamReader(entryStream, Encoding.UTF8);
            var json = await reader.ReadToEndAsync();
            // JSON that holds only null deserializes to null, which the next line turns into a
            // null trigger.
            var manifest = JsonSerializer.Deserialize<AutoBackupManifest>(json);
            return manifest?.Trigger;
        }
        catch
        {
            return null;
        }
    }
}
