/*
 * Runs a single-file SQLite database through LinqToDB and Microsoft.Data.Sqlite: it works out the
 * file path from the connection string, applies migrations, copies backups and hands out data
 * contexts. A write transaction takes the static WriteLock without waiting, writes a backup, then
 * opens a DataConnection with a transaction and stores it in AmbientConnection, so GetDataContext
 * returns it instead of the caller's fallback on that async flow. Disposing the returned
 * WriteTransaction rolls back unless CommitAsync finished, clears AmbientConnection and releases
 * the lock, so each begun transaction must be disposed. The lock and the ambient slot are static
 * and shared by every instance in the process.
 */
using System.Reflection;
using FluentMigrator;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider;
using LinqToDB.DataProvider.SQLite;
using LinqToDB.Mapping;
using Microsoft.Data.Sqlite;
using Solsarel.Core.DependencyInjection;
using Solsarel.Data.Configuration;
using Solsarel.Data.Mapping;
using Solsarel.Data.Migration;

namespace Solsarel.Data.DataProviders;

/// <summary>
/// SQLite database in one file, through Microsoft.Data.Sqlite.
/// </summary>
public class SqLiteDataProvider : IDbDataProvider
{
    /// <summary>
    /// Only one write transaction may be open in the process at a time.
    /// </summary>
    private static readonly SemaphoreSlim WriteLock = new(1, 1);

    /// <summary>
    /// The open write transaction's connection, seen by the repositories on the same async flow.
    /// </summary>
    private static readonly AsyncLocal<DataConnection?> AmbientConnection = new();

    /// <summary>
    /// The connection string is read from here at each path lookup and backup, while _dataOptions
    /// keeps the one seen at construction.
    /// </summary>
    private readonly DbConfig _dbConfig;
    private readonly DataOptions _dataOptions;

    /// <summary>
    /// Created once when the type is first used, independent of any instance's configuration.
    /// </summary>
    public static IDataProvider StaticLinq2DbDataProvider { get; } = SQLiteTools.GetDataProvider(SQLiteProvider.Microsoft);

    public SqLiteDataProvider(DbConfig dbConfig, DbEntityDescriptorManager dbEntityDescriptorManager, MappingSchema mappingSchema)
    {
        _dbConfig = dbConfig;
        // Every DataContext and DataConnection this provider creates shares these options,
        // including the mapping schema.
        _dataOptions = new DataOptions().UseSQLite(dbConfig.ConnectionString, SQLiteProvider.Microsoft)
                                        .UseMappingSchema(mappingSchema);
    }

    /// <summary>
    /// False when the connection string names no data source, since the path is then null.
    /// </summary>
    public bool DatabaseExists() => GetDatabaseFilePath() is { } path && File.Exists(path);

    public void InitializeDatabase(Assembly migrationAssembly, IMigrationManager migrationManager, ITypeFinder? typeFinder)
    {
        // The set drops duplicates: three migrations found in two assemblies, one of them the
        // given assembly, yield two entries.
        var assemblies = new HashSet<Assembly> { migrationAssembly };
        if (typeFinder is not null)
            assemblies.UnionWith(typeFinder.Find<ForwardOnlyMigration>().Select(t => t.Assembly));

        migrationManager.ApplyUpMigrations(assemblies);
    }

    public string? GetDatabaseFilePath()
    {
        // For example "Data Source=app.db" gives app.db resolved against the current directory; an
        // empty data source gives null.
        var dataSource = new SqliteConnectionStringBuilder(_dbConfig.ConnectionString).DataSource;
        return string.IsNullOrEmpty(dataSource) ? null : Path.GetFullPath(dataSource);
    }

    public Task BackupDatabaseAsync(string destinationFilePath)
    {
        BackupDatabase(destinationFilePath);
        return Task.CompletedTask;
    }

    public async Task RestoreDatabaseAsync(string backupFilePath, string stagingDirectory)
    {
        // Path.GetFileName(null) returns null, so a database with no file path throws here before
        // anything is created.
        var databaseFileName = Path.GetFileName(GetDatabaseFilePath())
                               ?? throw new InvalidOperationException("The database has no file to restore into.");
        Directory.CreateDirectory(stagingDirectory);

        await using var source = File.OpenRead(backupFilePath);
        // File.Create overwrites a file already staged under the same name.
        await using var destination = File.Create(Path.Combine(stagingDirectory, databaseFileName));
        await source.CopyToAsync(destination);
    }

    /// <remarks>
    /// Not an async method: the ambient connection it sets must stay set for the caller.
    /// </remarks>
    public Task<IDbWriteTransaction> BeginWriteTransactionAsync(string backupPath)
    {
        // Wait(0) never blocks: a second request while a transaction is open fails at once instead
        // of queuing.
        if (!WriteLock.Wait(0))
            throw new WriteTransactionInProgressException();

        DataConnection? connection = null;
        try
        {
            try
            {
                // Creates the backup's parent folder; a bare file name gives no directory and
                // nothing is created.
                var directory = Path.GetDirectoryName(Path.GetFullPath(backupPath));
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                BackupDatabase(backupPath);
            }
            catch (Exception ex)
            {
                // Any failure of directory creation or the copy is wrapped, with the cause as
                // inner exception.
                throw new BackupFailedException($"The backup '{backupPath}' could not be written.", ex);
            }

            // The backup is written before the transaction opens, so it holds the state before any
            // of this transaction's writes.
            connection = new DataConnection(_dataOptions);
            connection.BeginTransaction();
            AmbientConnection.Value = connection;
            return Task.FromResult<IDbWriteTransaction>(new WriteTransaction(connection));
        }
        catch
        {
            // Undoes what was taken so far: the connection is null when the backup failed, and the
            // lock must be released or no later transaction could begin.
            connection?.Dispose();
            WriteLock.Release();
            throw;
        }
    }

    public IDataContext GetDataContext(IDataContext fallback) => AmbientConnection.Value ?? fallback;

    public IDataContext CreateDataContext() => new DataContext(_dataOptions);

    /// <summary>
    /// Copies the live database page by page through SQLite's backup API.
    /// </summary>
    private void BackupDatabase(string destinationFilePath)
    {
        // Pooling is off so the backup file is not kept open by a pooled connection after this
        // method returns.
        var destinationConnectionString = new SqliteConnectionStringBuilder
        {
            DataSource = destinationFilePath,
            Pooling = false
        }.ToString();

        using var source = new SqliteConnection(_dbConfig.ConnectionString);
        using var destination = new SqliteConnection(destinationConnectionString);
        // Only the source is opened here; the backup API then copies its pages to the destination
        // file.
        source.Open();
        source.BackupDatabase(destination);
    }

    private sealed class WriteTransaction(DataConnection connection) : IDbWriteTransaction
    {
        private bool _committed;

        public async Task CommitAsync()
        {
            await connection.CommitTransactionAsync();
            // Set only after the commit completes, so a failing commit still leads to a rollback
            // on dispose.
            _committed = true;
        }

        /// <remarks>
        /// Not an async method: clearing the ambient connection must be seen by the caller.
        /// </remarks>
        public ValueTask DisposeAsync()
        {
            try
            {
                if (!_committed)
                    connection.RollbackTransaction();
                connection.Dispose();
            }
            finally
            {
                // In finally, so even a failing rollback or dispose clears the ambient connection
                // and frees the lock.
                AmbientConnection.Value = null;
                WriteLock.Release();
            }

            return ValueTask.CompletedTask;
        }
    }
}
