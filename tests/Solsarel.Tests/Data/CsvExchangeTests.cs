/*
 * Exports sample die sets to CSV, edits the text and feeds it back through the import planner and
 * applier on a fresh database for each test. The plan counts the rows it would create or update
 * and lists only those rows; applying it writes them and a backup file. The cases are a renamed
 * row plus an added row, a changed part number under lower-cased headers, and numbers and profile
 * codes written differently that must still match the existing rows.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Solsarel.Core.Files;
using Solsarel.Domain.Bender;
using Solsarel.Domain.Common;
using Solsarel.Domain.Exchange;
using Solsarel.Domain.Exchange.Csv;
using Solsarel.Domain.Exchange.Implementations;
using Solsarel.Domain.Exchange.Tolerance;

namespace Solsarel.Tests.Data;

// An import holds the SQLite provider's one write lock for the process, so imports do not run side by side.
[Collection("Imports")]
public class CsvExchangeTests
{
    /// <summary>
    /// Built from the fixture's repositories and provider manager, so the service works on the same
    /// SQLite file that the assertions read afterwards.
    /// </summary>
    private static EntityCsvPersistenceService CreateService(DataFixture db) => new(
        db.Repository<Material>(), db.Repository<MaterialProfileEntity>(), db.Repository<DieSet>(), db.Repository<Category>(),
        db.Repository<MaterialCategory>(), db.Repository<MaterialProfileCategory>(),
        new EntityCsvContractService(), new DefaultNaturalKeyCanonicalizer(),
        new DefaultPhysicalEquivalenceComparer(new MaterialTolerance(), new MaterialProfileTolerance(), new DieSetTolerance()),
        db.Services.GetService(typeof(Solsarel.Data.IDbDataProviderManager)) as Solsarel.Data.IDbDataProviderManager,
        new LinuxFileService(NullLogger<LinuxFileService>.Instance));

    [Fact]
    public async Task Exported_csv_read_back_plans_new_and_changed_rows_and_applies_them()
    {
        using var db = new DataFixture();
        db.Repository<DieSet>().Insert(DieSetData.SampleData.Select(d => d.GetDeepCopy()));
        var service = CreateService(db);

        var csv = await service.ExportCsvAsync(EntityKind.DieSet);
        // Split on '\n' and strip '\r' so each line compares the same whether the export used CRLF
        // or LF.
        var lines = csv.TrimEnd().Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        var changed = lines.FindIndex(l => l.Contains("Test Die 2"));
        lines[changed] = lines[changed].Replace("Test Die 2", "Renamed Die");
        // An existing row is copied to become the new one.
        var added = lines.Single(l => l.Contains("4444-ABC123"));
        var guid = db.Repository<DieSet>().GetAll().Single(d => d.PartNumber == "4444-ABC123").Guid.ToString();
        // With its Guid removed, its part number changed to NEW-1 and 7.5 changed to 9.5, the copy
        // matches no existing die set, so the plan creates it.
        lines.Add(added.Replace(guid, "").Replace("4444-ABC123", "NEW-1").Replace("7.5", "9.5"));

        var result = await service.PlanImportAsync(EntityKind.DieSet, string.Join("\n", lines), "dies.csv");

        Assert.Equal(ImportPlanStatus.Success, result.Status);
        var plan = result.Plan!;
        Assert.Equal(1, plan.Summary.CreateCount);
        Assert.Equal(1, plan.Summary.UpdateCount);
        // Unchanged rows are not in the plan; only the renamed row and the added row are.
        Assert.Equal(2, plan.Rows.Count);

        var applied = await service.ApplyImportAsync(plan);

        Assert.Equal(ImportApplyStatus.Success, applied.Status);
        var dieSets = db.Repository<DieSet>().GetAll();
        // Four sample rows plus the one created; the rename changes a row but adds none.
        Assert.Equal(5, dieSets.Count);
        Assert.Contains(dieSets, d => d.Description == "Renamed Die");
        Assert.Contains(dieSets, d => d.PartNumber == "NEW-1" && d.CenterlineRadius == 9.5);
        // Applying the plan wrote a backup at the path the plan proposed.
        Assert.True(File.Exists(plan.ProposedBackupPath));
    }

    [Fact]
    public async Task Part_number_changed_under_lower_case_headers_is_previewed_and_applied()
    {
        using var db = new DataFixture();
        db.Repository<DieSet>().Insert(DieSetData.SampleData.Select(d => d.GetDeepCopy()));
        var service = CreateService(db);
        var lines = (await service.ExportCsvAsync(EntityKind.DieSet)).TrimEnd().Split('\n').ToList();
        // Only the header line is lower-cased, so the columns must still be matched.
        lines[0] = lines[0].ToLowerInvariant();

        // The row keeps its Guid, so the new part number shows up as a field change on one updated
        // row rather than as a new row.
        var plan = (await service.PlanImportAsync(EntityKind.DieSet, string.Join("\n", lines).Replace("4444-ABC123", "4444-NEW"), "dies.csv")).Plan!;

        Assert.Contains(Assert.Single(plan.Rows).FieldDiffs, d => d.ColumnName == "PartNumber");
        await service.ApplyImportAsync(plan);
        Assert.Contains(db.Repository<DieSet>().GetAll(), d => d.PartNumber == "4444-NEW");
    }

    [Fact]
    public async Task Reimport_with_numbers_written_differently_matches_the_local_die_sets()
    {
        using var db = new DataFixture();
        db.Repository<DieSet>().Insert(DieSetData.SampleData.Select(d => d.GetDeepCopy()));
        var service = CreateService(db);
        var csv = await service.ExportCsvAsync(EntityKind.DieSet);
        // Every die set's Guid is removed from the CSV, so rows can only be matched on their other
        // fields.
        var withoutGuids = db.Repository<DieSet>().GetAll().Aggregate(csv, (text, d) => text.Replace(d.Guid.ToString(), ""));

        // "4.500" equals 4.5 and the profile code is only lower-cased; the length check proves the
        // text really changed.
        var rewritten = withoutGuids.Replace(",4.5,", ",4.500,").Replace(",R3O0.08W,", ",r3o0.08w,");
        Assert.NotEqual(withoutGuids.Length, rewritten.Length);

        var result = await service.PlanImportAsync(EntityKind.DieSet, rewritten, "dies.csv");

        // No creates means every row still matched an existing die set.
        Assert.Equal(0, result.Plan!.Summary.CreateCount);
    }
}
