using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Solsarel.Core.Files;
using Solsarel.Core.Updates;
using Solsarel.Data;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Solsarel.M50.Desktop.Backups;

/// <summary>
/// Zips the whole data directory into a timestamped file under <c>data/auto-backups/</c> before a
/// risky operation, and keeps only the newest copy made by an automatic path. The archive is
/// written to a temporary name and renamed once every file went in, so an interrupted one is
/// never left where it would count as a good backup; the database goes in as a snapshot taken
/// through the provider — never the live file — so the archive holds a single coherent moment.
/// </summary>
public class AutoBackupService(
    IFileSystemPathProvider pathProvider,
    [FromKeyedServices("system")] IFileService systemFileService,
    IApplicationVersion applicationVersion,
    IDbDataProviderManager databases,
    ILogger<AutoBackupService> logger) : IAutoBackupService
{
	public const string AutoBackupDirectoryName = "auto-backups";

	public const string TriggerManual = "Manual";

	public const string TriggerPreAppUpdate = "PreAppUpdate";

	public const string ManifestEntryName = "manifest.json";

	/// <summary>
	/// ".zip" also marks the finished copies and is how backup discovery tells them apart.
	/// </summary>
	private const string ZipExtension = ".zip";

	public async Task<string> CreateBackupAsync(string trigger, CancellationToken cancellationToken = default)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(trigger);

		var rootPath = pathProvider.GetDeTokenizedPath(pathProvider.GetDirectory("data").Path);
		var autoBackupDir = Path.Combine(rootPath, AutoBackupDirectoryName);
		if (!systemFileService.DirectoryExists(autoBackupDir))
		{
			systemFileService.CreateDirectory(autoBackupDir);
		}

		var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss-fff", CultureInfo.InvariantCulture);
		// A version of 2.4.1 becomes 2_4_1 in the file name; the manifest keeps the dotted form.
		var version = (applicationVersion.ApplicationVersion ?? "unknown").Replace('.', '_');
		var zipPath = Path.Combine(autoBackupDir, $"m50_backup_{version}_{timestamp}{ZipExtension}");
		var manifest = new AutoBackupManifest
		{
			CreatedUtc = DateTime.UtcNow,
			Trigger = trigger,
			AppVersion = applicationVersion.ApplicationVersion ?? "unknown"
		};

		// The working name ends in ".tmp", not ".zip", so a half-written archive is never counted
		// among the finished copies.
		var writing = Path.Combine(autoBackupDir, "." + Path.GetFileName(zipPath) + ".tmp");
		// The snapshot sits inside the backup directory, which EnumerateBackupFiles never walks,
		// so it goes in only once, under the database's name.
		var snapshot = Path.Combine(autoBackupDir, $".database-snapshot-{Guid.NewGuid():N}.tmp");
		try
		{
			var provider = databases.ActiveDbDataProvider;
			// Only a database still inside the data set is snapshotted; an outside one is never
			// zipped.
			var databasePath = provider?.GetDatabaseFilePath() is { } candidate && File.Exists(candidate) && FileNames.IsSameOrInside(Path.GetFullPath(candidate), Path.GetFullPath(rootPath))
				? Path.GetFullPath(candidate)
				: null;
			if (provider is not null && databasePath is not null)
			{
				// BackupDatabaseAsync reads through the live connections, so the snapshot holds the
				// data of a single point in time even with a writer still running.
				await provider.BackupDatabaseAsync(snapshot);
			}
			else
			{
				logger.LogWarning("No database in the data directory to snapshot; the backup holds its files as they are");
			}

			// Without a written snapshot this stays null, so the live database files are zipped as
			// they are instead of being skipped.
			var databaseEntry = databasePath is not null && File.Exists(snapshot)
				? Path.GetRelativePath(Path.GetFullPath(rootPath), databasePath).Replace(Path.DirectorySeparatorChar, '/')
				: null;

			var entries = new List<string>();
			await using (var zipStream = File.Open(writing, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
			{
				using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create))
				{
					foreach (var (fullName, relative) in EnumerateBackupFiles(rootPath, autoBackupDir))
					{
						cancellationToken.ThrowIfCancellationRequested();
						// A file named like the manifest would collide with the manifest entry
						// written below, so it is left out.
						if (string.Equals(relative, ManifestEntryName, StringComparison.OrdinalIgnoreCase))
						{
							continue;
						}

						// The live database is replaced by the snapshot below, under the same name.
						if (databaseEntry is not null && (relative == databaseEntry || relative.StartsWith(databaseEntry + "-", StringComparison.Ordinal)))
						{
							continue;
						}

						archive.CreateEntryFromFile(fullName, relative, CompressionLevel.Fastest);
						entries.Add(relative);
					}

					if (databaseEntry is not null)
					{
						// The snapshot goes in under the live file's name: restoring the archive
						// over the data directory then replaces the database itself.
						archive.CreateEntryFromFile(snapshot, databaseEntry, CompressionLevel.Fastest);
						entries.Add(databaseEntry);
					}

					var manifestEntry = archive.CreateEntry(ManifestEntryName, CompressionLevel.Fastest);
					await using var entryStream = manifestEntry.Open();
					var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions
					{
						WriteIndented = true
					});
					await entryStream.WriteAsync(manifestBytes, cancellationToken);
				}
			}

			// Check runs only after both usings have closed, because the archive's central
			// directory is written when it is disposed; reading it any earlier would find no
			// entries.
			Check(writing, entries, databaseEntry);
			File.Move(writing, zipPath);
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Failed to create backup zip at {Path}", zipPath);
			try
			{
				File.Delete(writing);
			}
			catch
			{
				// ignore
			}

			// Rethrowing here means the pruning below never runs after a failed backup, so the
			// previous pre-update copy survives.
			throw;
		}
		finally
		{
			try
			{
				File.Delete(snapshot);
			}
			catch
			{
				// ignore
			}
		}

		// Pre-update backups are what rollback needs; keeping just the newest means an update never
		// spends more on them than one backup. Manual backups are kept — they are what the user
		// chose to have. Judged by the archive itself, not the file name, so a renamed copy still
		// counts.
		if (string.Equals(trigger, TriggerPreAppUpdate, StringComparison.OrdinalIgnoreCase))
		{
			foreach (var existing in systemFileService.EnumerateFiles(autoBackupDir, ZipExtension))
			{
				if (string.Equals(existing.FullName, zipPath, StringComparison.Ordinal))
				{
					continue;
				}

				// A null trigger covers archives with no manifest and archives that cannot be
				// read; both are kept.
				var previousTrigger = await TryReadTriggerAsync(existing.FullName);
				if (previousTrigger is not null && string.Equals(previousTrigger, TriggerPreAppUpdate, StringComparison.OrdinalIgnoreCase))
				{
					try
					{
						systemFileService.DeleteFile(existing.FullName);
					}
					catch (Exception ex)
					{
						logger.LogWarning(ex, "Failed to remove prior pre-update backup {Path}", existing.FullName);
					}
				}
			}
		}

		return zipPath;
	}

	/// <summary>
	/// Opens the written archive again and requires every collected file plus a readable manifest,
	/// and — when one went in — that the database inside passes an integrity check. A backup that
	/// comes back missing or unreadable therefore never takes on the name of one that exists; the
	/// temporary archive is discarded instead.
	/// </summary>
	private static void Check(string zipPath, IReadOnlyCollection<string> entries, string? databaseEntry)
	{
		HashSet<string> names;
		using (var archive = ZipFile.OpenRead(zipPath))
		{
			names = new HashSet<string>(archive.Entries.Select(e => e.FullName), StringComparer.Ordinal);
			if (!names.Contains(ManifestEntryName) || entries.Any(e => !names.Contains(e)))
			{
				throw new IOException("The backup is missing files after writing");
			}

			if (databaseEntry is null)
			{
				return;
			}

			var extracted = Path.Combine(Path.GetTempPath(), $"m50-backup-check-{Guid.NewGuid():N}.db");
			try
			{
				// The extracted copy is a snapshot, so it is safe to open and check on its own.
				archive.GetEntry(databaseEntry)!.ExtractToFile(extracted);
				// Pooling=False releases the file handle on dispose, so the finally block can
				// delete the extracted copy.
				using var connection = new SqliteConnection($"Data Source={extracted};Mode=ReadOnly;Pooling=False");
				connection.Open();
				using var command = connection.CreateCommand();
				command.CommandText = "PRAGMA integrity_check;";
				// integrity_check returns the single row "ok" when the database is sound;
				// otherwise ExecuteScalar yields the first problem it reports.
				var status = command.ExecuteScalar() as string;
				if (!string.Equals(status, "ok", StringComparison.OrdinalIgnoreCase))
				{
					throw new IOException("The backup's database is damaged: " + status);
				}
			}
			finally
			{
				try
				{
					File.Delete(extracted);
				}
				catch
				{
					// ignore
				}
			}
		}
	}

	/// <summary>
	/// Every regular file under the root except the backup directory itself — walked manually so
	/// the backups under <c>auto-backups/</c> never end up inside the new archive.
	/// </summary>
	private static IEnumerable<(string FullName, string RelativeEntryName)> EnumerateBackupFiles(string rootPath, string autoBackupDir)
	{
		var rootFull = Path.GetFullPath(rootPath);
		var skipFull = Path.GetFullPath(autoBackupDir);
		var directories = new Stack<string>();
		directories.Push(rootFull);
		while (directories.Count > 0)
		{
			var current = directories.Pop();
			foreach (var child in Directory.EnumerateDirectories(current))
			{
				// Only the backup directory itself is left out; since it is never pushed, nothing
				// beneath it is visited either.
				if (!string.Equals(Path.GetFullPath(child), skipFull, StringComparison.OrdinalIgnoreCase))
				{
					directories.Push(child);
				}
			}

			foreach (var file in Directory.EnumerateFiles(current))
			{
				var relativeName = Path.GetRelativePath(rootFull, file).Replace(Path.DirectorySeparatorChar, '/');
				yield return (file, relativeName);
			}
		}
	}

	private async Task<string?> TryReadTriggerAsync(string zipPath)
	{
		try
		{
			await using var stream = File.OpenRead(zipPath);
			using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
			var manifestEntry = archive.GetEntry(ManifestEntryName);
			if (manifestEntry is null)
			{
				return null;
			}

			await using var entryStream = manifestEntry.Open();
			using var reader = new StreamReader(entryStream, Encoding.UTF8);
			var json = await reader.ReadToEndAsync();
			var loaded = JsonSerializer.Deserialize<AutoBackupManifest>(json);
			return loaded?.Trigger;
		}
		catch
		{
			// Unreadable archive — keep it and move on rather than failing backup creation.
			return null;
		}
	}
}

/// <summary>
/// Puts a staged restore in place. The folders are moved aside first so a failure midway is
/// rolled back rather than leaving half of the two sets. Where there is nothing staged it stays
/// silent.
/// </summary>
public static class StagedRestore
{
	private const string Aside = ".before-restore";

	/// <summary>
	/// Moves the staged folders in, replacing the current ones (which are moved aside as
	/// <c>.before-restore</c> siblings meanwhile), and takes the staged database over the live one.
	/// Returns <c>null</c> when the caller may go on using the folders — either nothing was
	/// applied, or it could not be and was rolled back — and the error otherwise. The staging is
	/// removed either way.
	/// </summary>
	public static Exception? Apply(string stagingPath, string machinePath, string programsPath, string databasePath)
	{
		stagingPath = Path.TrimEndingDirectorySeparator(stagingPath);
		if (!Directory.Exists(stagingPath))
		{
			return null;
		}

		var applied = new List<string>();
		Exception? failure = null;
		try
		{
			foreach (var folder in new[] { machinePath, programsPath })
			{
				// Without the trim, a path ending in a separator would give an empty folder name;
				// "...\machine\" would become "" instead of "machine".
				var path = Path.TrimEndingDirectorySeparator(folder);
				var staged = Path.Combine(stagingPath, Path.GetFileName(path));
				if (!Directory.Exists(staged))
				{
					continue;
				}

				var aside = path + Aside;
				// Two restores without a start in between would meet the previous step's leftovers;
				// setting them aside again would nest one inside the other.
				if (Directory.Exists(aside) && !Directory.Exists(path))
				{
					Directory.Move(aside, path);
				}

				if (Directory.Exists(aside))
				{
					Directory.Delete(aside, recursive: true);
				}

				if (Directory.Exists(path))
				{
					Directory.Move(path, aside);
				}

				// The folder is recorded before the staged one moves in, so a failure of that move
				// still puts the aside copy back.
				applied.Add(path);
				Directory.Move(staged, path);
			}

			var stagedDatabase = Path.Combine(stagingPath, Path.GetFileName(databasePath));
			if (File.Exists(stagedDatabase))
			{
				Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
				// Copying to a sibling name and then renaming replaces the live database in one
				// step instead of leaving it partly overwritten.
				var incoming = databasePath + ".restoring";
				File.Copy(stagedDatabase, incoming, overwrite: true);
				File.Move(incoming, databasePath, overwrite: true);
				// The previous run's write-ahead log and shared memory belong to the replaced file.
				File.Delete(databasePath + "-wal");
				File.Delete(databasePath + "-shm");
				File.Delete(stagedDatabase);
			}
		}
		catch (Exception ex)
		{
			failure = ex;
			// Put whatever was set aside back, so a failed restore leaves no half of the two sets.
			for (var i = applied.Count - 1; i >= 0; i--)
			{
				var path = applied[i];
				try
				{
					if (Directory.Exists(path + Aside))
					{
						// Whatever reached the live path during the failed attempt is removed so
						// the aside copy can move back under its name.
						if (Directory.Exists(path))
						{
							Directory.Delete(path, recursive: true);
						}
						Directory.Move(path + Aside, path);
					}
				}
				catch (Exception rollback)
				{
					failure = new AggregateException(failure, rollback);
				}
			}
		}

		// Aside copies are deleted only after every step has succeeded; until then they are what a
		// rollback moves back.
		if (failure is null)
		{
			foreach (var path in applied)
			{
				if (Directory.Exists(path + Aside))
				{
					Directory.Delete(path + Aside, recursive: true);
				}
			}
		}

		// The staging is removed whatever the outcome; an IO or access error here is swallowed so
		// it cannot replace the result.
		try
		{
			Directory.Delete(stagingPath, recursive: true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
		}

		return failure;
	}
}
