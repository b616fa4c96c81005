/*
 * Builds a migrated SQLite database in a uniquely named temporary folder for one test and exposes
 * repositories and a raw query helper over it. The constructor creates the folder, registers the
 * provider manager, repositories and FluentMigrator runner, then builds the SQLite provider with a
 * mapping schema fed by the entity builders and runs the migrations through InitializeDatabase.
 * Dispose releases the services, clears SQLite's connection pools and deletes the folder.
 */
using FluentMigrator;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Conventions;
using FluentMigrator.Runner.Generators;
using FluentMigrator.Runner.Initialization;
using FluentMigrator.Runner.Processors;
using LinqToDB.Mapping;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Solsarel.Core.DependencyInjection;
using Solsarel.Data;
using Solsarel.Data.Configuration;
using Solsarel.Data.DataProviders;
using Solsarel.Data.Mapping;
using Solsarel.Data.Mapping.Builder;
using Solsarel.Data.Migration;
using Solsarel.Domain.Installation;

namespace Solsarel.Tests.Data;

/// <summary>
/// A fresh SQLite file in a temp folder, wired and migrated the way App.ConfigureDataServices and
/// ConfigureDbProvider do it.
/// </summary>
public sealed class DataFixture : IDisposable
{
    /// <summary>
    /// A new GUID in "N" format (32 hex digits, no dashes) makes each fixture's folder unique.
    /// </summary>
    public string Directory { get; } = Path.Combine(Path.GetTempPath(), "solsarel-data-" + Guid.NewGuid().ToString("N"));
    public ServiceProvider Services { get; }
    public IDbDataProvider Provider { get; }

    public DataFixture()
    {
        System.IO.Directory.CreateDirectory(Directory);
        var manager = new DbDataProviderManager
        {
            DbSettings = new DbConfig { ConnectionString = $"Data Source={Path.Combine(Directory, "m50.db")};", DataProviderType = DataProviderType.SqLite }
        };
        var typeFinder = new ScopedTypeFinder();
        var services = new ServiceCollection();
        // The same manager instance gets its active provider further down, so repositories
        // resolved from Services use that provider.
        services.AddSingleton<IDbDataProviderManager>(manager);
        services.AddTransient(typeof(IRepository<>), typeof(EntityRepository<>));
        services.AddTransient(p => new Lazy<IVersionLoader>(p.GetRequiredService<IVersionLoader>()));
        services.AddFluentMigratorCore()
                .AddScoped<IProcessorAccessor, DbProcessorAccessor>()
                .AddScoped<IGeneratorAccessor, DbGeneratorAccessor>()
                .AddScoped<IConnectionStringAccessor>(_ => manager.DbSettings)
                .AddScoped<IMigrationManager, FluentMigratorMigrationManager>()
                .AddSingleton<IConventionSet, DbConventionSet>()
                .ConfigureRunner(rb => rb.WithVersionTable(new MigrationVersionInfo())
                                         .AddSQLite()
                                         .ScanIn(typeof(SchemaMigration).Assembly, typeof(Solsarel.M50.Desktop.Installation.SchemaMigration).Assembly).For.Migrations());
        services.AddSingleton<IEntityBuilderFactory>(x => new EntityBuilderFactory(x));
        EntityBuilderFactory.ConfigureEntityBuilderServices(typeFinder, services);
        // The container is built before the provider exists; the manager receives the provider
        // afterwards.
        Services = services.BuildServiceProvider();

        var descriptors = new DbEntityDescriptorManager();
        // The schema extends the SQLite provider's own mapping schema, and the metadata reader
        // then adds mappings from the entity builders.
        var mappingSchema = new MappingSchema(SqLiteDataProvider.StaticLinq2DbDataProvider.Name, SqLiteDataProvider.StaticLinq2DbDataProvider.MappingSchema);
        mappingSchema.AddMetadataReader(new FluentMigratorMetadataReader(Services.GetRequiredService<IEntityBuilderFactory>(), descriptors));
        Provider = manager.ActiveDbDataProvider = new SqLiteDataProvider(manager.DbSettings, descriptors, mappingSchema);
        // Runs the migrations, so every test starts on the current schema.
        Provider.InitializeDatabase(typeof(SchemaMigration).Assembly, Services.GetRequiredService<IMigrationManager>(), typeFinder);
    }

    public IRepository<T> Repository<T>() where T : Solsarel.Core.Entity => Services.GetRequiredService<IRepository<T>>();

    public List<string> Query(string sql)
    {
        // Pooling is off, so disposing the connection closes it instead of keeping it open in the
        // pool.
        using var connection = new SqliteConnection($"Data Source={Provider.GetDatabaseFilePath()};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture))));
        return rows;
    }

    public void Dispose()
    {
        Services.Dispose();
        // Clearing the pools closes connections that could otherwise hold the file open and make
        // the deletion fail.
        SqliteConnection.ClearAllPools();
        System.IO.Directory.Delete(Directory, recursive: true);
    }
}
