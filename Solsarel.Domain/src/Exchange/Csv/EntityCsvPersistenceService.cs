/*
 * Exports and imports Material, MaterialProfile and DieSet records as CSV, using the repositories
 * as the source of truth. Export builds an ImportEntitySnapshot for every stored entity and hands
 * the list to the CSV contract service. Import runs in two phases. PlanImportAsync parses the
 * text, matches each incoming row against the current snapshots and classifies it as create,
 * update, delete or skipped, and fixes a backup path. ApplyImportAsync then runs every actionable
 * row inside one write transaction opened with that backup path, writes a JSON manifest beside the
 * backup and prunes older backups. ImportCsvAsync chains the two phases for callers that need no
 * preview.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Solsarel.Core.Files;
using Solsarel.Data;
using Solsarel.Domain.Common;
using Solsarel.Domain.Bender;
using Solsarel.Domain.Exchange.Implementations;

namespace Solsarel.Domain.Exchange.Csv;

/// <summary>
/// Every import decision compares incoming rows against snapshots read fresh from the repositories,
/// so a plan reflects the database as it was at planning time and carries the local Id of each
/// target it will touch.
/// </summary>
public class EntityCsvPersistenceService : IEntityCsvPersistenceService
{
    /// <summary>
    /// Repositories for the three importable entity kinds, plus the category table and the two link
    /// tables that attach a category path to materials and profiles.
    /// </summary>
    private readonly IRepository<Material> _materialRepo;
    private readonly IRepository<MaterialProfileEntity> _profileRepo;
    private readonly IRepository<DieSet> _dieSetRepo;
    private readonly IRepository<Category> _categoryRepo;
    private readonly IRepository<MaterialCategory> _materialCategoryRepo;
    private readonly IRepository<MaterialProfileCategory> _profileCategoryRepo;
    /// <summary>
    /// Turns snapshots into CSV text and parses CSV text back into snapshots; parse errors surface
    /// as CsvParseException.
    /// </summary>
    private readonly IEntityCsvContractService _csvContractService;
    /// <summary>
    /// These two are passed straight to the identity resolver, which uses them to match incoming
    /// rows with existing entities.
    /// </summary>
    private readonly INaturalKeyCanonicalizer _canonicalizer;
    private readonly IPhysicalEquivalenceComparer _equivalenceComparer;
    /// <summary>
    /// Supplies the active provider that opens write transactions and reports the database file
    /// path used to place backups.
    /// </summary>
    private readonly IDbDataProviderManager _dbDataProviderManager;
    /// <summary>
    /// The keyed "system" file service used for manifest writing, backup enumeration and deletion.
    /// </summary>
    private readonly IFileService _systemFileService;

    /// <summary>
    /// Pruning keeps the 20 newest backups by manifest CreatedUtc and deletes the rest.
    /// </summary>
    private const int MaxBackupRetention = 20;

    public EntityCsvPersistenceService(
        IRepository<Material> materialRepo,
        IRepository<MaterialProfileEntity> profileRepo,
        IRepository<DieSet> dieSetRepo,
        IRepository<Category> categoryRepo,
        IRepository<MaterialCategory> materialCategoryRepo,
        IRepository<MaterialProfileCategory> profileCategoryRepo,
        IEntityCsvContractService csvContractService,
        INaturalKeyCanonicalizer canonicalizer,
        IPhysicalEquivalenceComparer equivalenceComparer,
        IDbDataProviderManager dbDataProviderManager,
        [FromKeyedServices("system")] IFileService systemFileService)
    {
        _materialRepo = materialRepo;
        _profileRepo = profileRepo;
        _dieSetRepo = dieSetRepo;
        _categoryRepo = categoryRepo;
        _materialCategoryRepo = materialCategoryRepo;
        _profileCategoryRepo = profileCategoryRepo;
        _csvContractService = csvContractService;
        _canonicalizer = canonicalizer;
        _equivalenceComparer = equivalenceComparer;
        _dbDataProviderManager = dbDataProviderManager;
        _systemFileService = systemFileService;
    }

    /// <summary>
    /// Synchronous work wrapped in a completed task; the cancellation token is not consulted.
    /// </summary>
    public Task<string> ExportCsvAsync(EntityKind kind, CancellationToken cancellationToken = default)
    {
        // Throws NotSupportedException for any kind other than the three handled by GetSnapshots.
        var snapshots = GetSnapshots(kind);
        return Task.FromResult(_csvContractService.ExportCsv(kind, snapshots));
    }

    /// <summary>
    /// One-shot import with no preview: plan, then apply, then flatten both results into counts and
    /// warning text.
    /// </summary>
    public async Task<EntityCsvPersistenceResult> ImportCsvAsync(
        EntityKind kind,
        string csvContent,
        CancellationToken cancellationToken = default)
    {
        // The placeholder file name ends up in the backup manifest's SourceFileName, because no
        // real file exists for inline content.
        var planResult = await PlanImportAsync(kind, csvContent, sourceFileName: "<inline>", cancellationToken);
        // A gate failure stops the import before any write, so no counts are reported; the gate
        // message, if any, becomes the only warning.
        if (planResult.Status != ImportPlanStatus.Success || planResult.Plan is null)
        {
            return new EntityCsvPersistenceResult
            {
                SkippedCount = 0,
                Warnings = planResult.GateFailureMessage is not null
                    ? new[] { planResult.GateFailureMessage }
                    : Array.Empty<string>(),
            };
        }

        // An aborted apply reports zero counts, yet the plan's skipped-row warnings below are
        // still appended after the abort reason.
        var applyResult = await ApplyImportAsync(planResult.Plan, cancellationToken);
        var warnings = new List<string>();
        if (applyResult.Status == ImportApplyStatus.Aborted && applyResult.ReasonMessage is not null)
        {
            warnings.Add(applyResult.ReasonMessage);
        }

        // Only SkippedWarning rows carry messages. Unchanged updates never became rows, so they
        // add neither warnings nor counts.
        warnings.AddRange(planResult.Plan.Rows
            .Where(r => r.RowKind == ImportRowKind.SkippedWarning && r.WarningMessage is not null)
            .Select(r => r.WarningMessage!));

        return new EntityCsvPersistenceResult
        {
            ImportedCount = applyResult.CreatedCount,
            UpdatedCount = applyResult.UpdatedCount,
            DeletedCount = applyResult.DeletedCount,
            SkippedCount = applyResult.SkippedCount,
            Warnings = warnings,
        };
    }

    /// <summary>
    /// Builds an ImportPlan without writing anything. A missing required field on any new row fails
    /// the whole plan, not just that row.
    /// </summary>
    public async Task<ImportPlanResult> PlanImportAsync(
        EntityKind kind,
        string csvContent,
        string sourceFileName,
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<ImportEntitySnapshot> incoming;
        try
        {
            // Parse errors are the only exception turned into a gate failure here; the row index
            // and column come from the exception.
            incoming = _csvContractService.ParseCsv(kind, csvContent);
        }
        catch (CsvParseException ex)
        {
            // Returning here means no snapshots are read and no backup path is proposed.
            return ImportPlanResult.GateFailure(ex.Message, ex.RowIndex, ex.ColumnName);
        }

        // The local side of the comparison is read only after the parse succeeds, so a bad file
        // costs no repository reads.
        var existing = GetSnapshots(kind);

        // The resolver sees only an in-memory copy of the current snapshots, and no cross-entity
        // references are supplied.
        var catalog = new InMemoryImportEntityCatalog(existing);
        // Strict matching, deletes allowed and part numbers treated as advisory rather than
        // identifying; these settings decide which decisions come back Ambiguous or with a target.
        var resolver = new DefaultImportIdentityResolver(catalog, _canonicalizer, _equivalenceComparer);
        var report = await resolver.ResolveAsync(new ImportResolutionRequest
        {
            IncomingEntities = incoming,
            IncomingReferences = Array.Empty<ImportEntityReference>(),
            Policy = new ImportResolutionPolicy
            {
                MatchMode = ImportMatchMode.Strict,
                AllowDeleteOperations = true,
                PartNumberPolicy = PartNumberIdentityPolicy.Advisory,
            },
        }, cancellationToken);

        var rows = new List<ImportRowDecision>();
        // Maps local Id to snapshot so a decision's TargetId can be turned back into the full
        // local snapshot needed for diffs and deletes.
        var localById = existing
            .Where(s => s.Id.HasValue)
            .ToDictionary(s => s.Id!.Value);

        // Incremented before each use, so the first decision is numbered 2 and the n-th is
        // numbered n + 1.
        var rowIndex = 1;
        foreach (var decision in report.EntityDecisions)
        {
            rowIndex++;
            var source = decision.Source;
            // A TargetId that is not among the local snapshots yields null, and the row is then
            // handled as if no match existed.
            ImportEntitySnapshot? target = decision.TargetId.HasValue && localById.TryGetValue(decision.TargetId.Value, out var t) ? t : null;
            // A missing or unrecognised Operation value is treated as Upsert.
            var resolvedOperation = ParseOperation(source);
            // A Guid match whose natural key differs keeps the local key columns: they are left
            // out of the diffs and therefore never offered as changes.
            var preserveLocalNkForUpdate = decision.Status == ImportResolutionStatus.GuidMatchNaturalKeyMismatch;

            // Ambiguous rows are skipped even when they request a delete.
            if (decision.Status == ImportResolutionStatus.Ambiguous)
            {
                rows.Add(new ImportRowDecision
                {
                    SourceRowIndex = rowIndex,
                    RowKind = ImportRowKind.SkippedWarning,
                    DisplayKey = BuildDisplayKey(kind, source),
                    WarningMessage = "Ambiguous — multiple matches found; row skipped.",
                    IncomingSnapshot = source,
                });
                continue;
            }

            // Deletes are checked before the create path, so a delete with no target never becomes
            // a create.
            if (resolvedOperation == ImportOperation.Delete)
            {
                if (target is null)
                {
                    rows.Add(new ImportRowDecision
                    {
                        SourceRowIndex = rowIndex,
                        RowKind = ImportRowKind.SkippedWarning,
                        DisplayKey = BuildDisplayKey(kind, source),
                        WarningMessage = "Delete requested but no matching local entity was found.",
                        IncomingSnapshot = source,
                    });
                    continue;
                }

                rows.Add(new ImportRowDecision
                {
                    SourceRowIndex = rowIndex,
                    RowKind = ImportRowKind.Delete,
                    DisplayKey = BuildDisplayKey(kind, source),
                    IncomingSnapshot = source,
                    TargetSnapshot = target,
                });
                continue;
            }

            // No target means create, and only creates are checked for required columns here.
            if (target is null)
            {
                // Returns the first required column, in list order, that is absent or
                // whitespace-only.
                var missingRequired = FindMissingRequiredFields(kind, source);
                if (missingRequired is not null)
                {
                    // Aborts the whole plan, discarding every row classified so far.
                    return ImportPlanResult.GateFailure(
                        $"Row {rowIndex}: required column '{missingRequired}' is missing or empty (required for new {kind}).",
                        rowIndex,
                        missingRequired);
                }

                rows.Add(new ImportRowDecision
                {
                    SourceRowIndex = rowIndex,
                    RowKind = ImportRowKind.Create,
                    DisplayKey = BuildDisplayKey(kind, source),
                    FieldDiffs = BuildCreateFieldDiffs(source),
                    IncomingSnapshot = source,
                });
                continue;
            }

            // With the key preserved, natural-key columns are excluded from the comparison, so a
            // row that differs only in its key yields no diffs.
            var fieldDiffs = BuildUpdateFieldDiffs(source, target, preserveLocalNk: preserveLocalNkForUpdate);
            // A row that matches its target column for column is dropped silently: it appears in
            // no count and produces no warning.
            if (fieldDiffs.Count == 0)
            {
                continue;
            }

            rows.Add(new ImportRowDecision
            {
                SourceRowIndex = rowIndex,
                RowKind = ImportRowKind.Update,
                DisplayKey = BuildDisplayKey(kind, source),
                FieldDiffs = fieldDiffs,
                IncomingSnapshot = source,
                TargetSnapshot = target,
            });
        }

        // Summary counts are derived from the final row list. ProposedBackupPath is fixed here
        // with a timestamp, so applying the same plan twice targets the same backup file.
        var plan = new ImportPlan
        {
            Kind = kind,
            SourceFileName = sourceFileName,
            Rows = rows,
            Summary = new ImportPlanSummary
            {
                CreateCount = rows.Count(r => r.RowKind == ImportRowKind.Create),
                UpdateCount = rows.Count(r => r.RowKind == ImportRowKind.Update),
                DeleteCount = rows.Count(r => r.RowKind == ImportRowKind.Delete),
                SkippedWarningCount = rows.Count(r => r.RowKind == ImportRowKind.SkippedWarning),
            },
            ProposedBackupPath = ResolveBackupPath(),
        };
        return ImportPlanResult.Success(plan);
    }

    /// <summary>
    /// Applies a plan produced by PlanImportAsync. The target Ids must still exist; rows whose
    /// entity has vanished are counted as skipped instead of failing.
    /// </summary>
    public async Task<ImportApplyResult> ApplyImportAsync(ImportPlan plan, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // Throws rather than returning Aborted when no provider is active, and does so even for an
        // empty plan.
        var provider = _dbDataProviderManager.ActiveDbDataProvider
            ?? throw new InvalidOperationException("No active data provider configured.");

        // One timestamp covers the result and the manifest, taken before any write.
        var appliedAt = DateTime.UtcNow;
        int created = 0, updated = 0, deleted = 0, skipped = 0;

        // Nothing to create, update or delete: returns early, so no transaction is opened, no
        // backup or manifest is written and nothing is pruned.
        if (plan.Summary.TotalActionableCount == 0)
        {
            return new ImportApplyResult
            {
                Status = ImportApplyStatus.Success,
                CreatedCount = 0,
                UpdatedCount = 0,
                DeletedCount = 0,
                SkippedCount = plan.Summary.SkippedWarningCount,
                BackupPath = null,
                AppliedAtUtc = appliedAt,
            };
        }

        // Only backup failures and in-progress transactions become Aborted results; other
        // exceptions, such as an invalid number from ParseDouble, propagate to the caller.
        try
        {
            // Single backup + transaction for all mutations (manifest still records the same path you pass).
            await using (var tx = await provider.BeginWriteTransactionAsync(plan.ProposedBackupPath))
            {
                // Rows run in plan order inside one transaction. A row whose upsert or delete
                // returns false is counted as skipped and the loop continues.
                foreach (var row in plan.Rows)
                {
                    switch (row.RowKind)
                    {
                        case ImportRowKind.Create:
                            // targetId null forces the insert path of the upsert.
                            if (row.IncomingSnapshot is not null && ApplyUpsertRow(row.IncomingSnapshot, targetId: null, preserveLocalNk: false))
                            {
                                created++;
                            }
                            else
                            {
                                skipped++;
                            }
                            break;
                        case ImportRowKind.Update:
                            // The preserve flag is recomputed from the stored diffs rather than
                            // taken from resolution; see PreserveNkFromDiffs for how an ordinary
                            // edit can also keep the key.
                            if (row.IncomingSnapshot is not null && row.TargetSnapshot is not null
                                && ApplyUpsertRow(row.IncomingSnapshot, row.TargetSnapshot.Id, preserveLocalNk: PreserveNkFromDiffs(plan.Kind, row)))
                            {
                                updated++;
                            }
                            else
                            {
                                skipped++;
                            }
                            break;
                        case ImportRowKind.Delete:
                            // Requires a local Id on the target; without one the delete is counted
                            // as skipped.
                            if (row.IncomingSnapshot is not null && row.TargetSnapshot?.Id is { } delId
                                && ApplyDeleteRow(row.IncomingSnapshot, delId))
                            {
                                deleted++;
                            }
                            else
                            {
                                skipped++;
                            }
                            break;
                        // Skipped rows are counted again at apply time so the manifest totals
                        // include them.
                        case ImportRowKind.SkippedWarning:
                            skipped++;
                            break;
                    }
                }

                // Commit is reached only after every row has run; an exception from any row leaves
                // the transaction to its disposal without a commit.
                await tx.CommitAsync();
            }

            // The manifest is written after the commit, so it exists only for imports whose
            // transaction committed. It is also the file pruning reads.
            await WriteBackupManifestAsync(
                plan,
                created,
                updated,
                deleted,
                skipped,
                appliedAt,
                cancellationToken);

            // Pruning runs after the manifest write so the new backup is counted among the
            // retained ones.
            await PruneOldBackupsAsync(
                plan.ProposedBackupPath,
                cancellationToken);

            return new ImportApplyResult
            {
                Status = ImportApplyStatus.Success,
                CreatedCount = created,
                UpdatedCount = updated,
                DeletedCount = deleted,
                SkippedCount = skipped,
                BackupPath = plan.ProposedBackupPath,
                AppliedAtUtc = appliedAt,
            };
        }
        catch (BackupFailedException ex)
        {
            // Prefers the inner exception's message, which presumably describes the underlying I/O
            // error rather than the wrapper.
            return ImportApplyResult.Aborted($"Backup failed: {ex.InnerException?.Message ?? ex.Message}");
        }
        catch (WriteTransactionInProgressException)
        {
            // No rows were applied in this case; the caller can retry the same plan.
            return ImportApplyResult.Aborted("Another database operation is in progress. Please retry.");
        }
    }

    /// <summary>
    /// Read from the plan's field diffs. When no natural-key column is offered as a change, the
    /// local key columns are kept during the update.
    /// </summary>
    private static bool PreserveNkFromDiffs(EntityKind kind, ImportRowDecision row)
    {
        // Rows lacking either snapshot never reach an upsert, so the value here is unused for
        // them.
        if (row.IncomingSnapshot is null || row.TargetSnapshot is null)
        {
            return false;
        }
        var nkComponents = row.IncomingSnapshot.NaturalKey.Components;
        // Compares diff column names against the incoming key's component names. For a Material
        // update that changes only Notes this is true, so Name and the category link are left
        // untouched.
        return !row.FieldDiffs.Any(d => nkComponents.ContainsKey(d.ColumnName));
    }

    /// <summary>
    /// Places backups in a "backups" folder beside the database file, or under the current
    /// directory when no database path is known.
    /// </summary>
    private string ResolveBackupPath()
    {
        // The database path is read once here; if the active provider changes before apply, the
        // backup still goes where this path points.
        var dbPath = _dbDataProviderManager.ActiveDbDataProvider?.GetDatabaseFilePath();
        var backupDir = !string.IsNullOrEmpty(dbPath) ? Path.GetDirectoryName(dbPath) : null;
        if (string.IsNullOrEmpty(backupDir))
        {
            backupDir = Directory.GetCurrentDirectory();
        }

        var dbFileName = !string.IsNullOrEmpty(dbPath) ? Path.GetFileName(dbPath) : null;
        if (string.IsNullOrEmpty(dbFileName))
        {
            // Used only to name the backup file when the provider reports no database path.
            dbFileName = "database.db";
        }

        // Millisecond UTC stamp; its fixed-width fields make backup names sort in creation order.
        var stamp = DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss-fff");
        // Four hex characters from a new Guid separate two plans created in the same millisecond.
        var randomSuffix = Guid.NewGuid().ToString("N").Substring(0, 4);
        // Yields backups/<db file name>.<stamp>-<four hex>.bak; the manifest later sits at the
        // same path plus ".json".
        return Path.Combine(backupDir, "backups", $"{dbFileName}.{stamp}-{randomSuffix}.bak");
    }

    /// <summary>
    /// Deletes every backup and manifest pair beyond the newest MaxBackupRetention, ranked by the
    /// CreatedUtc stored inside each manifest. A backup without a readable manifest is never
    /// considered.
    /// </summary>
    private async Task PruneOldBackupsAsync(string mostRecentBackupPath, CancellationToken cancellationToken)
    {
        // Every backup shares the folder of the most recent one, so only that folder is scanned.
        var backupDir = Path.GetDirectoryName(mostRecentBackupPath);
        if (string.IsNullOrEmpty(backupDir) || !_systemFileService.DirectoryExists(backupDir))
        {
            return;
        }

        var entries = new List<(string ManifestPath, string BackupPath, DateTime CreatedUtc)>();
        // Enumerates .json files, then keeps only those ending in ".bak.json", which are the
        // manifests written by WriteBackupManifestAsync.
        foreach (var manifestFile in _systemFileService.EnumerateFiles(backupDir, new[] { ".json" })
                     .Where(f => f.Name.EndsWith(".bak.json", StringComparison.OrdinalIgnoreCase)))
        {
            // Cancellation is honoured only during the scan; once deletion starts it runs to
            // completion.
            cancellationToken.ThrowIfCancellationRequested();

            BackupManifest? manifest;
            try
            {
                var json = await _systemFileService.ReadAllTextAsync(manifestFile.FullName, Encoding.UTF8);
                manifest = JsonSerializer.Deserialize<BackupManifest>(json);
            }
            catch
            {
                // Unreadable or malformed manifests are skipped, so their backups are neither
                // counted toward the limit nor deleted.
                continue;
            }

            if (manifest is null)
            {
                continue;
            }

            var manifestPath = manifestFile.FullName;
            // Stripping ".json" reverses the naming in WriteBackupManifestAsync; the two must stay
            // in step or backups will be orphaned.
            var backupPath = manifestPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                ? manifestPath.Substring(0, manifestPath.Length - ".json".Length)
                : manifestPath;
            entries.Add((manifestPath, backupPath, manifest.CreatedUtc));
        }

        // Newest first, skipping the first 20. With 23 manifests, the three with the oldest
        // CreatedUtc are removed.
        var toDelete = entries.OrderByDescending(e => e.CreatedUtc).Skip(MaxBackupRetention).ToList();
        foreach (var entry in toDelete)
        {
            // The backup and its manifest are deleted independently, so a failure on one does not
            // stop the other.
            try
            {
                if (_systemFileService.FileExists(entry.BackupPath))
                {
                    _systemFileService.DeleteFile(entry.BackupPath);
                }
            }
            catch
            {
                // Best-effort; ignore
            }

            try
            {
                if (_systemFileService.FileExists(entry.ManifestPath))
                {
                    _systemFileService.DeleteFile(entry.ManifestPath);
                }
            }
            catch
            {
                // Best-effort; ignore
            }
        }
    }

    /// <summary>
    /// Records what an apply did in a JSON file stored next to the backup; CreatedUtc drives
    /// retention in PruneOldBackupsAsync.
    /// </summary>
    private async Task WriteBackupManifestAsync(
        ImportPlan plan,
        int created,
        int updated,
        int deleted,
        int skipped,
        DateTime createdUtc,
        CancellationToken cancellationToken)
    {
        var dbPath = _dbDataProviderManager.ActiveDbDataProvider?.GetDatabaseFilePath();
        // Uses the same fallback name as ResolveBackupPath when no path is known.
        var dbFileName = !string.IsNullOrEmpty(dbPath) ? Path.GetFileName(dbPath) : "database.db";

        var manifest = new BackupManifest
        {
            CreatedUtc = createdUtc,
            Trigger = "ImportApply",
            EntityKind = plan.Kind.ToString(),
            SourceFileName = plan.SourceFileName,
            Summary = new BackupSummary
            {
                Created = created,
                Updated = updated,
                Deleted = deleted,
                Skipped = skipped,
            },
            DbFileName = dbFileName,
        };

        // Must match the ".bak.json" filter and the ".json" stripping in PruneOldBackupsAsync.
        var manifestPath = plan.ProposedBackupPath + ".json";
        var json = JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
        await _systemFileService.WriteAllTextAsync(manifestPath, json, Encoding.UTF8);
        // The token is checked only after the write, so a cancellation does not stop the manifest
        // from being written but does throw once it has been.
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Returns the first required column, in list order, that is missing or blank for a new row, or
    /// null when all are present. Unknown kinds require nothing.
    /// </summary>
    private static string? FindMissingRequiredFields(EntityKind kind, ImportEntitySnapshot source)
    {
        // These lists match the columns the Upsert methods reject when blank on insert, except
        // that DieSet also requires PartNumber here.
        IReadOnlyList<string> required = kind switch
        {
            EntityKind.Material => new[] { "CategoryPath", "Name" },
            EntityKind.MaterialProfile => new[] { "CategoryPath", "EncodedProfile" },
            EntityKind.DieSet => new[] { "EncodedProfile", "LengthUnitAbbreviation", "CenterlineRadius", "Angle", "PartNumber" },
            _ => Array.Empty<string>(),
        };

        foreach (var column in required)
        {
            // Whitespace-only values count as missing, as GetRequired also treats them.
            if (!source.Metadata.TryGetValue(column, out var value) || string.IsNullOrWhiteSpace(value))
            {
                return column;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds the human-readable label for a plan row. For example, a material row with
    /// CategoryPath Metals/Steel and Name Sheet shows "Metals/Steel / Sheet".
    /// </summary>
    private static string BuildDisplayKey(EntityKind kind, ImportEntitySnapshot source)
    {
        var m = source.Metadata;
        return kind switch
        {
            EntityKind.Material => $"{TryGet(m, "CategoryPath")} / {TryGet(m, "Name")}",
            EntityKind.MaterialProfile => $"{TryGet(m, "CategoryPath")} / {TryGet(m, "EncodedProfile")}",
            EntityKind.DieSet => $"{TryGet(m, "EncodedProfile")} / CLR {TryGet(m, "CenterlineRadius")} / {TryGet(m, "Angle")}",
            _ => source.DisplayName ?? source.NaturalKey.Key,
        };
    }

    /// <summary>
    /// Absent columns show "(unset)" in labels instead of an empty gap.
    /// </summary>
    private static string TryGet(IDictionary<string, string> m, string key) =>
        m.TryGetValue(key, out var v) ? v : "(unset)";

    /// <summary>
    /// A new row's diffs list every metadata column except the bookkeeping ones, with no local
    /// value to compare against.
    /// </summary>
    private static IReadOnlyList<ImportFieldDiff> BuildCreateFieldDiffs(ImportEntitySnapshot source)
    {
        var diffs = new List<ImportFieldDiff>();
        foreach (var (column, value) in source.Metadata)
        {
            // Operation, Id, Guid and LastModifiedUtc describe the row rather than the entity, so
            // they never appear as field changes.
            if (column is "Operation" or "Id" or "Guid" or "LastModifiedUtc")
            {
                continue;
            }
            diffs.Add(new ImportFieldDiff
            {
                ColumnName = column,
                LocalValue = null,
                IncomingValue = value,
                IsExplicitClear = source.ExplicitClears.Contains(column),
            });
        }
        return diffs;
    }

    /// <summary>
    /// Lists the columns an update would change. It walks PresentColumns, so columns absent from
    /// the file are never treated as cleared.
    /// </summary>
    private static IReadOnlyList<ImportFieldDiff> BuildUpdateFieldDiffs(
        ImportEntitySnapshot source,
        ImportEntitySnapshot target,
        bool preserveLocalNk)
    {
        var diffs = new List<ImportFieldDiff>();
        foreach (var column in source.PresentColumns)
        {
            if (column is "Operation" or "Id" or "Guid" or "LastModifiedUtc")
            {
                continue;
            }

            // When preserving the local key, key columns are hidden from the diff;
            // PreserveNkFromDiffs later relies on their absence.
            if (preserveLocalNk && source.NaturalKey.Components.ContainsKey(column))
            {
                continue;
            }

            // A missing target column compares as null, so any incoming value, even an empty
            // string, counts as a change.
            var hasSourceValue = source.Metadata.TryGetValue(column, out var sourceValue);
            var targetValue = target.Metadata.TryGetValue(column, out var t) ? t : null;

            // A column declared present but with no parsed value produces no diff.
            if (!hasSourceValue)
            {
                continue;
            }

            var isClear = source.ExplicitClears.Contains(column);
            // Ordinal comparison: "Steel" against "steel" is a change. An explicit clear is always
            // reported, even if the local value already matches.
            if (isClear || !string.Equals(sourceValue, targetValue, StringComparison.Ordinal))
            {
                diffs.Add(new ImportFieldDiff
                {
                    ColumnName = column,
                    LocalValue = targetValue,
                    IncomingValue = sourceValue,
                    IsExplicitClear = isClear,
                });
            }
        }

        return diffs;
    }

    /// <summary>
    /// Dispatches on the snapshot's own Kind; an unknown kind returns false and the caller counts
    /// the row as skipped.
    /// </summary>
    private bool ApplyUpsertRow(ImportEntitySnapshot incoming, int? targetId, bool preserveLocalNk)
    {
        return incoming.Kind switch
        {
            EntityKind.Material => UpsertMaterial(incoming, targetId, preserveLocalNk),
            EntityKind.MaterialProfile => UpsertMaterialProfile(incoming, targetId, preserveLocalNk),
            EntityKind.DieSet => UpsertDieSet(incoming, targetId, preserveLocalNk),
            _ => false,
        };
    }

    /// <summary>
    /// Deletes the entity by local Id, returning false when it no longer exists. Materials and
    /// profiles first lose their category links.
    /// </summary>
    private bool ApplyDeleteRow(ImportEntitySnapshot incoming, int targetId)
    {
        switch (incoming.Kind)
        {
            case EntityKind.Material:
            {
                // Looks up the entity by the local Id captured at plan time.
                var material = _materialRepo.GetById(targetId);
                if (material is null)
                {
                    return false;
                }

                // Remove link row(s) first
                _materialCategoryRepo.Delete(x => x.MaterialId == material.Id || x.MaterialGuid == material.Guid);
                _materialRepo.Delete(material);
                return true;
            }
            case EntityKind.MaterialProfile:
            {
                var profile = _profileRepo.GetById(targetId);
                if (profile is null)
                {
                    return false;
                }

                // Matches links by Id or by Guid, so a link holding only one of the two is still
                // removed.
                _profileCategoryRepo.Delete(x => x.MaterialProfileId == profile.Id || x.MaterialProfileGuid == profile.Guid);
                _profileRepo.Delete(profile);
                return true;
            }
            case EntityKind.DieSet:
            {
                var dieSet = _dieSetRepo.GetById(targetId);
                if (dieSet is null)
                {
                    return false;
                }

                // Die sets have no category link table, so only the row itself is deleted.
                _dieSetRepo.Delete(dieSet);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Inserts a new material when targetId is null or no longer found, otherwise updates the
    /// existing one; then writes its single category link. Returns false only when an insert lacks
    /// CategoryPath or Name.
    /// </summary>
    private bool UpsertMaterial(ImportEntitySnapshot incoming, int? targetId, bool preserveLocalNk)
    {
        var metadata = incoming.Metadata;
        // GetRequired trims and turns blank into null, so a whitespace-only name counts as absent.
        var categoryPath = GetRequired(metadata, "CategoryPath");
        var name = GetRequired(metadata, "Name");

        // An Id that has since disappeared falls through to the insert path rather than failing.
        var material = targetId.HasValue ? _materialRepo.GetById(targetId.Value) : null;
        if (material is null)
        {
            // Returning false makes the caller count the row as skipped while the transaction
            // continues.
            if (string.IsNullOrWhiteSpace(categoryPath) || string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            // A LastModifiedUtc from the file, if parseable, is stamped onto the insert; otherwise
            // null is passed and the repository chooses.
            var sourceLastModified = GetSourceLastModified(metadata);
            material = new Material
            {
                Name = name,
                Notes = GetOptional(metadata, "Notes") ?? string.Empty,
            };
            // Copies a non-empty incoming Guid onto the new entity before insert, so the new row
            // keeps the identity carried in the file.
            ApplySourceIdentityForInsert(material, incoming);

            _materialRepo.Insert(material, lastModifiedUtc: sourceLastModified);
        }
        else
        {
            // A blank Name in the file leaves the stored name alone instead of clearing it.
            if (!preserveLocalNk && !string.IsNullOrWhiteSpace(name))
            {
                material.Name = name;
            }

            // Notes change only when the column was present; present but without a value sets it
            // to an empty string.
            if (incoming.PresentColumns.Contains("Notes"))
            {
                material.Notes = GetOptional(metadata, "Notes") ?? string.Empty;
            }

            // The update is stamped with the file's LastModifiedUtc when one parses, otherwise
            // null.
            _materialRepo.Update(material, GetSourceLastModified(metadata));
        }

        // Runs after insert or update so the link uses the material's Id and Guid as they stand
        // then. With the key preserved, the category link is left as it is.
        if (!preserveLocalNk && !string.IsNullOrWhiteSpace(categoryPath))
        {
            var category = GetOrCreateCategory(categoryPath);
            // Links are found by MaterialId only, and only the first is rewritten.
            var link = _materialCategoryRepo.Table.FirstOrDefault(x => x.MaterialId == material.Id);
            if (link is null)
            {
                _materialCategoryRepo.Insert(new MaterialCategory
                {
                    MaterialId = material.Id,
                    MaterialGuid = material.Guid,
                    CategoryId = category.Id,
                    CategoryGuid = category.Guid,
                });
            }
            else
            {
                link.CategoryId = category.Id;
                link.CategoryGuid = category.Guid;
                link.MaterialGuid = material.Guid;
                _materialCategoryRepo.Update(link);
            }
        }

        return true;
    }

    /// <summary>
    /// Same insert-or-update and category-link flow as UpsertMaterial, keyed on EncodedProfile
    /// instead of Name.
    /// </summary>
    private bool UpsertMaterialProfile(ImportEntitySnapshot incoming, int? targetId, bool preserveLocalNk)
    {
        var metadata = incoming.Metadata;
        var categoryPath = GetRequired(metadata, "CategoryPath");
        var encodedProfile = GetRequired(metadata, "EncodedProfile");

        var profile = targetId.HasValue ? _profileRepo.GetById(targetId.Value) : null;
        if (profile is null)
        {
            if (string.IsNullOrWhiteSpace(categoryPath) || string.IsNullOrWhiteSpace(encodedProfile))
            {
                return false;
            }

            var sourceLastModified = GetSourceLastModified(metadata);
            // Description falls back to the encoded profile on insert, so a new profile always has
            // a non-empty description.
            profile = new MaterialProfileEntity
            {
                EncodedProfile = encodedProfile,
                Description = GetOptional(metadata, "Description") ?? encodedProfile,
                DimensionDescription = GetOptional(metadata, "DimensionDescription") ?? string.Empty,
            };
            ApplySourceIdentityForInsert(profile, incoming);

            _profileRepo.Insert(profile, lastModifiedUtc: sourceLastModified);
        }
        else
        {
            if (!preserveLocalNk && !string.IsNullOrWhiteSpace(encodedProfile))
            {
                profile.EncodedProfile = encodedProfile;
            }

            if (incoming.PresentColumns.Contains("Description"))
            {
                // Unlike Notes on materials, a Description column that is present but has no value
                // keeps the old description.
                profile.Description = GetOptional(metadata, "Description") ?? profile.Description;
            }

            if (incoming.PresentColumns.Contains("DimensionDescription"))
            {
                profile.DimensionDescription = GetOptional(metadata, "DimensionDescription") ?? string.Empty;
            }

            _profileRepo.Update(profile, GetSourceLastModified(metadata));
        }

        // Profiles use their own link table, looked up by MaterialProfileId.
        if (!preserveLocalNk && !string.IsNullOrWhiteSpace(categoryPath))
        {
            var category = GetOrCreateCategory(categoryPath);
            var link = _profileCategoryRepo.Table.FirstOrDefault(x => x.MaterialProfileId == profile.Id);
            if (link is null)
            {
                _profileCategoryRepo.Insert(new MaterialProfileCategory
                {
                    MaterialProfileId = profile.Id,
                    MaterialProfileGuid = profile.Guid,
                    CategoryId = category.Id,
                    CategoryGuid = category.Guid,
                });
            }
            else
            {
                link.CategoryId = category.Id;
                link.CategoryGuid = category.Guid;
                link.MaterialProfileGuid = profile.Guid;
                _profileCategoryRepo.Update(link);
            }
        }

        return true;
    }

    /// <summary>
    /// Inserts or updates a die set. Every key column, PartNumber included, is left untouched when
    /// the local key is preserved. Die sets have no category link.
    /// </summary>
    private bool UpsertDieSet(ImportEntitySnapshot incoming, int? targetId, bool preserveLocalNk)
    {
        var metadata = incoming.Metadata;
        var profileKey = GetRequired(metadata, "EncodedProfile");
        var unitAbbr = GetRequired(metadata, "LengthUnitAbbreviation");
        var radiusText = GetRequired(metadata, "CenterlineRadius");
        var angleText = GetRequired(metadata, "Angle");

        // The four text values above are trimmed or null; numbers are parsed only when they are
        // written.
        var dieSet = targetId.HasValue ? _dieSetRepo.GetById(targetId.Value) : null;
        if (dieSet is null)
        {
            // PartNumber is not checked here; on insert a missing one becomes an empty string.
            if (string.IsNullOrWhiteSpace(profileKey)
                || string.IsNullOrWhiteSpace(unitAbbr)
                || string.IsNullOrWhiteSpace(radiusText)
                || string.IsNullOrWhiteSpace(angleText))
            {
                return false;
            }

            var sourceLastModified = GetSourceLastModified(metadata);
            // ParseDouble throws on text like "12,5x"; the exception is not caught in
            // ApplyImportAsync, so it ends the whole apply before commit.
            dieSet = new DieSet
            {
                EncodedProfile = profileKey,
                LengthUnitAbbreviation = unitAbbr,
                CenterlineRadius = ParseDouble(radiusText),
                Angle = ParseDouble(angleText),
                PartNumber = GetOptional(metadata, "PartNumber") ?? string.Empty,
                Description = GetOptional(metadata, "Description") ?? string.Empty,
                DimensionDescription = GetOptional(metadata, "DimensionDescription") ?? string.Empty,
            };
            ApplySourceIdentityForInsert(dieSet, incoming);

            _dieSetRepo.Insert(dieSet, lastModifiedUtc: sourceLastModified);
        }
        else
        {
            // Each key field is overwritten only when non-blank, so a partial row cannot blank out
            // a key component.
            if (!preserveLocalNk)
            {
                if (!string.IsNullOrWhiteSpace(profileKey))
                {
                    dieSet.EncodedProfile = profileKey;
                }

                if (!string.IsNullOrWhiteSpace(unitAbbr))
                {
                    dieSet.LengthUnitAbbreviation = unitAbbr;
                }

                if (!string.IsNullOrWhiteSpace(radiusText))
                {
                    dieSet.CenterlineRadius = ParseDouble(radiusText);
                }

                if (!string.IsNullOrWhiteSpace(angleText))
                {
                    dieSet.Angle = ParseDouble(angleText);
                }

                // PartNumber follows the present-column rule rather than the non-blank rule, so a
                // present but empty value clears it.
                if (incoming.PresentColumns.Contains("PartNumber"))
                {
                    dieSet.PartNumber = GetOptional(metadata, "PartNumber") ?? string.Empty;
                }
            }

            // Descriptions are not key columns and update even when the key is preserved.
            if (incoming.PresentColumns.Contains("Description"))
            {
                dieSet.Description = GetOptional(metadata, "Description") ?? string.Empty;
            }

            if (incoming.PresentColumns.Contains("DimensionDescription"))
            {
                dieSet.DimensionDescription = GetOptional(metadata, "DimensionDescription") ?? string.Empty;
            }

            // Stamped with the file's LastModifiedUtc when one parses.
            _dieSetRepo.Update(dieSet, GetSourceLastModified(metadata));
        }

        return true;
    }

    /// <summary>
    /// Reads every entity of one kind as snapshots, the shape used both for export and for import
    /// matching.
    /// </summary>
    private IReadOnlyList<ImportEntitySnapshot> GetSnapshots(EntityKind kind)
    {
        return kind switch
        {
            EntityKind.Material => GetMaterialSnapshots(),
            EntityKind.MaterialProfile => GetMaterialProfileSnapshots(),
            EntityKind.DieSet => GetDieSetSnapshots(),
            _ => throw new NotSupportedException($"Entity kind '{kind}' is not supported in CSV persistence."),
        };
    }

    /// <summary>
    /// Loads all materials, categories and links once, then joins them in memory.
    /// </summary>
    private IReadOnlyList<ImportEntitySnapshot> GetMaterialSnapshots()
    {
        var materials = _materialRepo.GetAll();
        // ToDictionary throws if two categories share a Guid.
        var categories = _categoryRepo.GetAll().ToDictionary(x => x.Guid, x => x.Path);
        // Lookup by material Guid; a material with no link yields an empty group.
        var links = _materialCategoryRepo.GetAll().ToLookup(x => x.MaterialGuid);

        return materials.Select(material =>
        {
            // Takes the first linked category with a non-blank path. With none, "Material" is
            // used, and an export then carries that as its CategoryPath.
            var path = links[material.Guid]
                .Select(link => categories.TryGetValue(link.CategoryGuid, out var value) ? value : null)
                .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path))
                ?? "Material";

            // Case-insensitive keys, so lookups such as "categorypath" match. Operation is always
            // Upsert on export.
            var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Operation"] = ImportOperation.Upsert.ToString(),
                ["LastModifiedUtc"] = FormatUtc(material.LastModified),
                ["CategoryPath"] = path,
                ["Name"] = material.Name,
                ["Notes"] = material.Notes,
            };

            return new ImportEntitySnapshot
            {
                Kind = EntityKind.Material,
                Id = material.Id,
                Guid = material.Guid,
                DisplayName = material.Name,
                Metadata = metadata,
                NaturalKey = new NaturalKeyFingerprint
                {
                    Kind = EntityKind.Material,
                    Key = $"CATEGORY={path}|NAME={material.Name}",
                    Components = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["CategoryPath"] = path,
                        ["Name"] = material.Name,
                    },
                },
            };
        }).ToList();
    }

    /// <summary>
    /// Mirrors GetMaterialSnapshots, joining through the profile link table, with "Profile" as the
    /// fallback path.
    /// </summary>
    private IReadOnlyList<ImportEntitySnapshot> GetMaterialProfileSnapshots()
    {
        var profiles = _profileRepo.GetAll();
        var categories = _categoryRepo.GetAll().ToDictionary(x => x.Guid, x => x.Path);
        var links = _profileCategoryRepo.GetAll().ToLookup(x => x.MaterialProfileGuid);

        return profiles.Select(profile =>
        {
            // First non-blank linked category path, else "Profile".
            var path = links[profile.Guid]
                .Select(link => categories.TryGetValue(link.CategoryGuid, out var value) ? value : null)
                .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path))
                ?? "Profile";

            var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Operation"] = ImportOperation.Upsert.ToString(),
                ["LastModifiedUtc"] = FormatUtc(profile.LastModified),
                ["CategoryPath"] = path,
                ["EncodedProfile"] = profile.EncodedProfile,
                ["Description"] = profile.Description,
                ["DimensionDescription"] = profile.DimensionDescription,
            };

            return new ImportEntitySnapshot
            {
                Kind = EntityKind.MaterialProfile,
                Id = profile.Id,
                Guid = profile.Guid,
                DisplayName = profile.Description,
                Metadata = metadata,
                NaturalKey = new NaturalKeyFingerprint
                {
                    Kind = EntityKind.MaterialProfile,
                    Key = $"CATEGORY={path}|PROFILE={profile.EncodedProfile}",
                    Components = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["CategoryPath"] = path,
                        ["EncodedProfile"] = profile.EncodedProfile,
                    },
                },
            };
        }).ToList();
    }

    /// <summary>
    /// Die sets need no joins: all key columns live on the row. Numbers are written with "G" and
    /// the invariant culture, so 12.5 becomes "12.5" and 90 becomes "90".
    /// </summary>
    private IReadOnlyList<ImportEntitySnapshot> GetDieSetSnapshots()
    {
        // Example key: PROFILE=P1|UNIT=mm|CLR=12.5|ANGLE=90|PART=D-1. The same numeric text sits
        // in the metadata, so diffs compare strings that are formatted alike.
        return _dieSetRepo.GetAll().Select(dieSet => new ImportEntitySnapshot
        {
            Kind = EntityKind.DieSet,
            Id = dieSet.Id,
            Guid = dieSet.Guid,
            DisplayName = dieSet.PartNumber,
            Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Operation"] = ImportOperation.Upsert.ToString(),
                ["LastModifiedUtc"] = FormatUtc(dieSet.LastModified),
                ["EncodedProfile"] = dieSet.EncodedProfile,
                ["LengthUnitAbbreviation"] = dieSet.LengthUnitAbbreviation,
                ["CenterlineRadius"] = dieSet.CenterlineRadius.ToString("G", CultureInfo.InvariantCulture),
                ["Angle"] = dieSet.Angle.ToString("G", CultureInfo.InvariantCulture),
                ["PartNumber"] = dieSet.PartNumber,
                ["Description"] = dieSet.Description,
                ["DimensionDescription"] = dieSet.DimensionDescription,
            },
            NaturalKey = new NaturalKeyFingerprint
            {
                Kind = EntityKind.DieSet,
                Key = $"PROFILE={dieSet.EncodedProfile}|UNIT={dieSet.LengthUnitAbbreviation}|CLR={dieSet.CenterlineRadius.ToString("G", CultureInfo.InvariantCulture)}|ANGLE={dieSet.Angle.ToString("G", CultureInfo.InvariantCulture)}|PART={dieSet.PartNumber}",
                Components = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["EncodedProfile"] = dieSet.EncodedProfile,
                    ["LengthUnitAbbreviation"] = dieSet.LengthUnitAbbreviation,
                    ["CenterlineRadius"] = dieSet.CenterlineRadius.ToString("G", CultureInfo.InvariantCulture),
                    ["Angle"] = dieSet.Angle.ToString("G", CultureInfo.InvariantCulture),
                    ["PartNumber"] = dieSet.PartNumber,
                },
            },
        }).ToList();
    }

    /// <summary>
    /// Returns the category for a path, creating it and any missing ancestors first, so "A/B/C"
    /// guarantees that "A" and "A/B" exist too.
    /// </summary>
    private Category GetOrCreateCategory(string path)
    {
        // Trims and turns backslashes into slashes: " A\B " becomes "A/B".
        var normalized = path.Trim().Replace('\\', '/');
        // Repeats because one pass halves runs: "A///B" becomes "A//B", then "A/B".
        while (normalized.Contains("//", StringComparison.Ordinal))
        {
            normalized = normalized.Replace("//", "/", StringComparison.Ordinal);
        }

        // Reads every category on each call and matches case-insensitively, so "metals/steel"
        // reuses "Metals/Steel".
        var existing = _categoryRepo.GetAll().FirstOrDefault(x => string.Equals(x.Path, normalized, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            return existing;
        }

        var splitIndex = normalized.LastIndexOf('/');
        // A leading slash gives index 0, so "/A" creates no parent.
        if (splitIndex > 0)
        {
            var parentName = normalized.Substring(0, splitIndex);
            GetOrCreateCategory(parentName);
        }

        var category = new Category
        {
            Path = normalized,
        };
        // The parent's insert happened in the recursive call above; the child stores only its own
        // path.
        _categoryRepo.Insert(category);
        return category;
    }

    /// <summary>
    /// Returns the trimmed value, or null when it is missing or whitespace-only.
    /// </summary>
    private static string? GetRequired(IDictionary<string, string> metadata, string key)
    {
        return metadata.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : null;
    }

    /// <summary>
    /// Unlike GetRequired, returns the raw value untrimmed, including empty strings.
    /// </summary>
    private static string? GetOptional(IDictionary<string, string> metadata, string key)
    {
        return metadata.TryGetValue(key, out var value) ? value : null;
    }

    /// <summary>
    /// Invariant culture with thousands separators allowed: "1,234.5" parses as 1234.5 and "1e3" as
    /// 1000.
    /// </summary>
    private static double ParseDouble(string value)
    {
        if (!double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var result))
        {
            throw new InvalidOperationException($"Invalid numeric value '{value}'.");
        }

        return result;
    }

    /// <summary>
    /// Reads Operation case-insensitively; anything missing or unparseable becomes Upsert.
    /// </summary>
    private static ImportOperation ParseOperation(ImportEntitySnapshot source)
    {
        if (!source.Metadata.TryGetValue("Operation", out var raw)
            || !Enum.TryParse<ImportOperation>(raw, true, out var operation))
        {
            return ImportOperation.Upsert;
        }

        return operation;
    }

    /// <summary>
    /// Leaves the entity's own Guid in place when the source has none or an empty one.
    /// </summary>
    private static void ApplySourceIdentityForInsert(Core.Entity entity, ImportEntitySnapshot source)
    {
        if (source.Guid.HasValue && source.Guid.Value != Guid.Empty)
        {
            entity.Guid = source.Guid.Value;
        }
    }

    /// <summary>
    /// Null when LastModifiedUtc is missing, blank or unparseable; repository calls then get no
    /// explicit timestamp.
    /// </summary>
    private static DateTime? GetSourceLastModified(IDictionary<string, string> metadata)
    {
        if (!TryParseUtc(GetOptional(metadata, "LastModifiedUtc"), out var lastModified))
        {
            return null;
        }

        return lastModified;
    }

    /// <summary>
    /// Parses a timestamp as UTC, reporting false instead of throwing.
    /// </summary>
    private static bool TryParseUtc(string? raw, out DateTime parsed)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            parsed = default;
            return false;
        }

        // Text without an offset is read as UTC; text with one is converted, so a +02:00 value
        // becomes two hours earlier in UTC.
        if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var result))
        {
            parsed = result.UtcDateTime;
            return true;
        }

        parsed = default;
        return false;
    }

    /// <summary>
    /// Unspecified times are labelled UTC without shifting and local times are converted; the "O"
    /// round-trip text parses back through TryParseUtc to the same instant.
    /// </summary>
    private static string FormatUtc(DateTime value) =>
        (value.Kind switch
        {
            DateTimeKind.Unspecified => DateTime.SpecifyKind(value, DateTimeKind.Utc),
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => value,
        }).ToString("O", CultureInfo.InvariantCulture);
}
