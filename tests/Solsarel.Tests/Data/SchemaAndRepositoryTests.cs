/*
 * Checks the migrated schema and the generic repository on a fresh fixture database for each test:
 * which tables and DieSet columns the migrations create, Id and Guid set on insert, lookup, update
 * and delete. It also checks the write transaction: disposing it without a commit undoes its
 * changes and leaves a backup, and a second one is refused while one is open.
 */
using Solsarel.Domain.Bender;
using Solsarel.Domain.Common;

namespace Solsarel.Tests.Data;

public class SchemaAndRepositoryTests
{
    [Fact]
    public void Migrations_create_the_tables_with_their_by_type_columns()
    {
        using var db = new DataFixture();

        var tables = db.Query("SELECT name FROM sqlite_master WHERE type='table'");
        // Superset passes when every listed table exists; any other tables are allowed.
        Assert.Superset(new HashSet<string> { "Category", "Material", "MaterialCategory", "MaterialProfileEntity", "MaterialProfileCategory",
                                              "DieSet", "Favorite", "DefaultInsertMaterialMap", "DieSetMaterialProfileParameters", "SpringBackEntry", "VersionInfo" },
                        tables.ToHashSet());
        var dieSetColumns = db.Query("SELECT name FROM pragma_table_info('DieSet')");
        Assert.Contains("Angle", dieSetColumns);
        Assert.Contains("Guid", dieSetColumns);
        Assert.Contains("LastModified", dieSetColumns);
        // Column names come from the table itself, so a property without a column is absent here.
        Assert.DoesNotContain("FullDescription", dieSetColumns);
    }

    [Fact]
    public void Repository_inserts_finds_by_guid_updates_and_deletes()
    {
        using var db = new DataFixture();
        var repository = db.Repository<DieSet>();

        repository.Insert(DieSetData.SampleData.Select(d => d.GetDeepCopy()));
        var dieSet = new DieSet { PartNumber = "P-1", Description = "D", DimensionDescription = "2OD", EncodedProfile = "R2O0.1W", LengthUnitAbbreviation = "in", CenterlineRadius = 4.5, Angle = 90 };
        repository.Insert(dieSet);

        // Ids are given in insert order on a fresh database, so the new row comes right after the
        // sample rows.
        Assert.Equal(DieSetData.SampleData.Length + 1, dieSet.Id);
        // An empty Guid gets a new value on insert; the next test shows that a given Guid is kept.
        Assert.NotEqual(Guid.Empty, dieSet.Guid);
        var guid = dieSet.Guid;
        var found = repository.Table.Single(x => x.Guid == guid);
        Assert.Equal(90, found.Angle);

        found.Angle = 180;
        repository.Update(found);
        // GetById reads the row again; after the delete below it returns null.
        Assert.Equal(180, repository.GetById(dieSet.Id)!.Angle);

        repository.Delete(found);
        Assert.Null(repository.GetById(dieSet.Id));
    }

    [Fact]
    public void Insert_keeps_a_given_guid()
    {
        using var db = new DataFixture();
        var guid = Guid.NewGuid();
        var material = new Material { Name = "Steel", Notes = "", Guid = guid };

        db.Repository<Material>().Insert(material);

        Assert.Equal(guid, db.Repository<Material>().GetById(material.Id)!.Guid);
    }

    [Fact]
    public async Task Write_transaction_disposed_without_commit_leaves_the_database_as_it_was()
    {
        using var db = new DataFixture();
        var repository = db.Repository<Material>();
        repository.Insert(new Material { Name = "Kept", Notes = "" });
        // The backups folder does not exist yet; the file is there once the transaction has ended.
        var backup = Path.Combine(db.Directory, "backups", "m50.db.bak");

        // Reads inside the block see the uncommitted changes; disposing without a commit undoes
        // them.
        await using (await db.Provider.BeginWriteTransactionAsync(backup))
        {
            repository.Insert(new Material { Name = "Dropped", Notes = "" });
            // Deleting by predicate removes every material whose name matches.
            repository.Delete(x => x.Name == "Kept");
            Assert.Equal(["Dropped"], repository.GetAll().Select(m => m.Name));
        }

        Assert.Equal(["Kept"], repository.GetAll().Select(m => m.Name));
        Assert.True(File.Exists(backup));
    }

    [Fact]
    public async Task Second_write_transaction_is_refused_while_one_is_open()
    {
        using var db = new DataFixture();

        await using (await db.Provider.BeginWriteTransactionAsync(Path.Combine(db.Directory, "a.bak")))
        {
            // The two backup paths differ, so the refusal comes from the open transaction and not
            // from a clash of files.
            await Assert.ThrowsAsync<Solsarel.Data.WriteTransactionInProgressException>(() => db.Provider.BeginWriteTransactionAsync(Path.Combine(db.Directory, "b.bak")));
        }
    }
}
