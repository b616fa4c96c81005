
namespace Solsarel.Domain.Exchange.Csv;

/// <summary>
/// Represents a single normalized field-level diff between an incoming CSV row and the matched local entity.
/// </summary>
public class ImportFieldDiff
{
    /// <summary>
    /// Gets the normalized contract column name (for example: Description).
    /// </summary>
    public required string ColumnName { get; init; }

    /// <summary>
    /// Gets the local value currently stored on the matched entity for the column.
    /// </summary>
    public string? LocalValue { get; init; }

    /// <summary>
    /// Gets the incoming value from the CSV row for the column.
    /// </summary>
    public string? IncomingValue { get; init; }

    /// <summary>
    /// Gets a value indicating whether incoming value is an explicit clear sentinel semantic.
    /// </summary>
    public bool IsExplicitClear { get; init; }
}

/// <summary>
/// Represents one row-level import decision in a Gate 3 plan.
/// </summary>
public class ImportRowDecision
{
    /// <summary>
    /// Gets the one-based source row index from the CSV file.
    /// </summary>
    public required int SourceRowIndex { get; init; }

    /// <summary>
    /// Gets the row decision kind.
    /// </summary>
    public required ImportRowKind RowKind { get; init; }

    /// <summary>
    /// Gets a concise display key for UI rendering and diagnostics.
    /// </summary>
    public required string DisplayKey { get; init; }

    /// <summary>
    /// Gets normalized field-by-field differences for Create/Update rows.
    /// </summary>
    public IReadOnlyList<ImportFieldDiff> FieldDiffs { get; init; }

    /// <summary>
    /// Gets optional row warning message when RowKind is SkippedWarning.
    /// </summary>
    public string? WarningMessage { get; init; }

    /// <summary>
    /// Gets the incoming snapshot associated with this row decision.
    /// </summary>
    public ImportEntitySnapshot? IncomingSnapshot { get; init; }

    /// <summary>
    /// Gets the matched local target snapshot, when applicable.
    /// </summary>
    public ImportEntitySnapshot? TargetSnapshot { get; init; }
}

/// <summary>
/// Aggregate counts for a Gate 3 import plan.
/// </summary>
public class ImportPlanSummary
{
    /// <summary>
    /// Gets the number of create operations in the plan.
    /// </summary>
    public int CreateCount { get; init; }

    /// <summary>
    /// Gets the number of update operations in the plan.
    /// </summary>
    public int UpdateCount { get; init; }

    /// <summary>
    /// Gets the number of delete operations in the plan.
    /// </summary>
    public int DeleteCount { get; init; }

    /// <summary>
    /// Gets the number of rows skipped with warnings.
    /// </summary>
    public int SkippedWarningCount { get; init; }

    /// <summary>
    /// Gets the total number of executable rows (Create + Update + Delete).
    /// </summary>
    public int TotalActionableCount => CreateCount + UpdateCount + DeleteCount;
}

/// <summary>
/// Represents a Gate 3 import plan for one supported entity kind.
/// </summary>
public class ImportPlan
{
    /// <summary>
    /// Gets the entity kind for this plan.
    /// </summary>
    public required EntityKind Kind { get; init; }

    /// <summary>
    /// Gets the source CSV file name associated with this plan.
    /// </summary>
    public required string SourceFileName { get; init; }

    /// <summary>
    /// Gets row-level decisions in source row order.
    /// </summary>
    public required IReadOnlyList<ImportRowDecision> Rows { get; init; }

    /// <summary>
    /// Gets plan summary counts.
    /// </summary>
    public required ImportPlanSummary Summary { get; init; }

    /// <summary>
    /// Gets the proposed pre-apply backup path.
    /// </summary>
    public required string ProposedBackupPath { get; init; }
}

/// <summary>
/// Represents the outcome of a Gate 3 planning operation.
/// </summary>
public class ImportPlanResult
{
    /// <summary>
    /// Gets the planning status.
    /// </summary>
    public required ImportPlanStatus Status { get; init; }

    /// <summary>
    /// Gets the generated import plan when Status is Success.
    /// </summary>
    public ImportPlan? Plan { get; init; }

    /// <summary>
    /// Gets the gate failure message when Status is GateFailure.
    /// </summary>
    public string? GateFailureMessage { get; init; }

    /// <summary>
    /// Gets the gate failure row index when available.
    /// </summary>
    public int? GateFailureRowIndex { get; init; }

    /// <summary>
    /// Gets the gate failure column name when available.
    /// </summary>
    public string? GateFailureColumnName { get; init; }

    /// <summary>
    /// Creates a successful plan result.
    /// </summary>
    public static ImportPlanResult Success(ImportPlan plan) => new()
    {
        Status = ImportPlanStatus.Success,
        Plan = plan
    };

    /// <summary>
    /// Creates a gate-failure plan result.
    /// </summary>
    public static ImportPlanResult GateFailure(
        string message,
        int? rowIndex = null,
        string? columnName = null) => new()
    {
        Status = ImportPlanStatus.GateFailure,
        GateFailureMessage = message,
        GateFailureRowIndex = rowIndex,
        GateFailureColumnName = columnName
    };
}

/// <summary>
/// Represents result status from the one-shot import apply flow.
/// </summary>
public class ImportApplyResult
{
    /// <summary>
    /// Gets the final apply status.
    /// </summary>
    public required ImportApplyStatus Status { get; init; }

    /// <summary>
    /// User-friendly status reason for aborted/cancelled states.
    /// </summary>
    public string? ReasonMessage { get; init; }

    /// <summary>
    /// Number of entities created by the applied plan.
    /// </summary>
    public int CreatedCount { get; init; }

    /// <summary>
    /// Number of entities updated by the applied plan.
    /// </summary>
    public int UpdatedCount { get; init; }

    /// <summary>
    /// Number of entities deleted by the applied plan.
    /// </summary>
    public int DeletedCount { get; init; }

    /// <summary>
    /// Number of rows skipped by the applied plan.
    /// </summary>
    public int SkippedCount { get; init; }

    /// <summary>
    /// Backup file path that was written before persistence work began, if any.
    /// </summary>
    public string? BackupPath { get; init; }

    /// <summary>
    /// UTC timestamp associated with the successful apply operation.
    /// </summary>
    public DateTime? AppliedAtUtc { get; init; }

    /// <summary>
    /// Creates an aborted/cancelled apply result.
    /// </summary>
    public static ImportApplyResult Aborted(string reason) => new()
    {
        Status = ImportApplyStatus.Aborted,
        ReasonMessage = reason
    };
}
