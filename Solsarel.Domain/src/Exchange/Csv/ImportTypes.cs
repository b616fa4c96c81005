
namespace Solsarel.Domain.Exchange.Csv;

/// <summary>
/// Materialized metadata record written as <c>.bak.json</c> alongside an import-triggered backup.
/// </summary>
public class BackupManifest
{
    /// <summary>
    /// Gets the UTC timestamp when the backup was created.
    /// </summary>
    public DateTime CreatedUtc { get; init; }

    /// <summary>
    /// Gets the backup creation trigger.
    /// </summary>
    public required string Trigger { get; init; }

    /// <summary>
    /// Gets the entity kind that was being imported when this backup was taken.
    /// </summary>
    public required string EntityKind { get; init; }

    /// <summary>
    /// Gets the original source CSV file name.
    /// </summary>
    public required string SourceFileName { get; init; }

    /// <summary>
    /// Gets the plan operation counts at the time the backup was taken.
    /// </summary>
    public required BackupSummary Summary { get; init; }

    /// <summary>
    /// Gets the file name of the <c>.bak</c> database payload
    /// that this manifest accompanies.
    /// </summary>
    public required string DbFileName { get; init; }
}

/// <summary>
/// Plan operation counts captured inside a <see cref="BackupManifest"/>.
/// </summary>
public class BackupSummary
{
    /// <summary>Gets the number of rows that were planned for creation.</summary>
    public int Created { get; init; }

    /// <summary>Gets the number of rows that were planned for update.</summary>
    public int Updated { get; init; }

    /// <summary>Gets the number of rows that were planned for deletion.</summary>
    public int Deleted { get; init; }

    /// <summary>Gets the number of rows that were planned to be skipped.</summary>
    public int Skipped { get; init; }
}
