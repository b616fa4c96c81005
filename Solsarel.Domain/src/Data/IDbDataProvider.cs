using System.Reflection;
using LinqToDB;
using Solsarel.Core.DependencyInjection;
using Solsarel.Data.Migration;

namespace Solsarel.Data;

/// <summary>
/// One configured database: its file, its schema migrations, its backups and its connections.
/// </summary>
public interface IDbDataProvider
{
    bool DatabaseExists();

    /// <summary>
    /// Applies the schema migrations of the given assembly and of every assembly the type finder
    /// finds migrations in, in version order.
    /// </summary>
    void InitializeDatabase(Assembly migrationAssembly, IMigrationManager migrationManager, ITypeFinder? typeFinder);

    string? GetDatabaseFilePath();

    /// <summary>
    /// Writes a consistent copy of the live database to the given file.
    /// </summary>
    Task BackupDatabaseAsync(string destinationFilePath);

    /// <summary>
    /// Copies a backup into the staging directory under the live database's file name; it is
    /// swapped in at the next start.
    /// </summary>
    Task RestoreDatabaseAsync(string backupFilePath, string stagingDirectory);

    /// <summary>
    /// Takes the process-wide write lock, writes a backup to <paramref name="backupPath"/> and
    /// opens a transaction that the repositories on this async flow join. Disposing without
    /// <see cref="IDbWriteTransaction.CommitAsync"/> rolls back.
    /// </summary>
    /// <exception cref="WriteTransactionInProgressException">another write transaction is open</exception>
    /// <exception cref="BackupFailedException">the backup could not be written</exception>
    Task<IDbWriteTransaction> BeginWriteTransactionAsync(string backupPath);

    /// <summary>
    /// The data context the repositories use: the open write transaction's connection on this
    /// async flow, else <paramref name="fallback"/>.
    /// </summary>
    IDataContext GetDataContext(IDataContext fallback);

    /// <summary>
    /// A new context that opens a connection for each query.
    /// </summary>
    IDataContext CreateDataContext();
}

/// <summary>
/// An open write transaction; see <see cref="IDbDataProvider.BeginWriteTransactionAsync"/>.
/// </summary>
public interface IDbWriteTransaction : IAsyncDisposable
{
    Task CommitAsync();
}

/// <summary>
/// Thrown when the backup taken before a write transaction fails; the cause is the inner exception.
/// </summary>
public class BackupFailedException(string message, Exception innerException) : Exception(message, innerException);

/// <summary>
/// Thrown when a write transaction is requested while another one is open.
/// </summary>
public class WriteTransactionInProgressException() : Exception("Another write transaction is in progress.");
