/*
 * Describes the result of import resolution: one decision per incoming entity and one per incoming
 * reference, the GUID remaps to apply, and a summary of counts. Each decision records a status,
 * the chosen target Id and Guid when one is picked, an optional reason and the candidates that
 * were considered. The using directive supplies ReadOnlyCollection, and its shared Empty instance
 * is the default for every list. A report or decision built with new therefore starts with empty
 * lists, not null.
 */
using System.Collections.ObjectModel;

namespace Solsarel.Domain.Exchange;

public class ImportResolutionCandidate
{
    public int TargetId { get; set; }
    public Guid TargetGuid { get; set; }
    public required string TargetNaturalKey { get; set; }
    public string? TargetDisplayName { get; set; }
}

public class ImportEntityResolutionDecision
{
    public required ImportEntitySnapshot Source { get; set; }
    public required ImportResolutionStatus Status { get; set; }
    public int? TargetId { get; set; }
    public Guid? TargetGuid { get; set; }
    public string? Reason { get; set; }
    public IReadOnlyList<ImportResolutionCandidate> Candidates { get; set; } = ReadOnlyCollection<ImportResolutionCandidate>.Empty;
}

public class ImportReferenceResolutionDecision
{
    public required ImportEntityReference SourceReference { get; set; }
    public required ImportResolutionStatus Status { get; set; }
    public int? TargetId { get; set; }
    public Guid? TargetGuid { get; set; }
    public string? Reason { get; set; }
    public IReadOnlyList<ImportResolutionCandidate> Candidates { get; set; } = ReadOnlyCollection<ImportResolutionCandidate>.Empty;
}

public class ImportGuidRemap
{
    public required EntityKind Kind { get; set; }
    /// <summary>
    /// Pairs the Guid carried by the source with the Guid of the matched target of the same Kind,
    /// and Reason records why.
    /// </summary>
    public Guid SourceGuid { get; set; }
    public Guid TargetGuid { get; set; }
    public string? Reason { get; set; }
}

public class ImportResolutionSummary
{
    public int ExactMatchCount { get; set; }
    /// <summary>
    /// These two counters cover the partial matches, where one identity (natural key or Guid)
    /// agrees and the other differs.
    /// </summary>
    public int NaturalKeyMatchGuidMismatchCount { get; set; }
    public int GuidMatchNaturalKeyMismatchCount { get; set; }
    public int EquivalentMatchCount { get; set; }
    public int AmbiguousCount { get; set; }
    public int MissingDependencyCount { get; set; }
    public int CreateNewCount { get; set; }
    public int DeleteRequestedCount { get; set; }
}

public class ImportResolutionReport
{
    public IReadOnlyList<ImportEntityResolutionDecision> EntityDecisions { get; set; } = ReadOnlyCollection<ImportEntityResolutionDecision>.Empty;
    public IReadOnlyList<ImportReferenceResolutionDecision> ReferenceDecisions { get; set; } = ReadOnlyCollection<ImportReferenceResolutionDecision>.Empty;
    public IReadOnlyList<ImportGuidRemap> GuidRemaps { get; set; } = ReadOnlyCollection<ImportGuidRemap>.Empty;
    public ImportResolutionSummary Summary { get; set; } = new();
}
