namespace Solsarel.Domain.Exchange.Csv;

/// <summary>
/// Summary of a persisted import execution.
/// </summary>
public class EntityCsvPersistenceResult
{
    /// <summary>
    /// Number of entities created by the persisted plan.
    /// </summary>
    public int ImportedCount { get; set; }

    /// <summary>
    /// Number of entities updated by the persisted plan.
    /// </summary>
    public int UpdatedCount { get; set; }

    /// <summary>
    /// Number of entities deleted by the persisted plan.
    /// </summary>
    public int DeletedCount { get; set; }

    /// <summary>
    /// Number of rows skipped during persistence.
    /// </summary>
    public int SkippedCount { get; set; }

    /// <summary>
    /// Non-blocking warnings produced while applying the plan.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; set; } = Array.Empty<string>();
}
