/*
 * Describes the input to import resolution. A request carries the incoming entity snapshots, the
 * incoming references and the policy that governs matching. Snapshots and references identify an
 * entity by an optional Id and Guid plus a natural-key fingerprint, whose Components hold the
 * values that the tolerance classes compare. Every dictionary and set here is created with
 * OrdinalIgnoreCase, so a lookup such as "EncodedProfile" succeeds whatever the casing of the
 * column or component name.
 */
namespace Solsarel.Domain.Exchange;

public class ImportTolerancePolicy
{
    public double ClrAbsoluteTolerance { get; set; } = 0.001;
    public double ClrRelativeTolerance { get; set; } = 0.01;
    public double AngleDegreesTolerance { get; set; } = 0.05;
    public double DimensionAbsoluteTolerance { get; set; } = 0.001;
    public double DimensionRelativeTolerance { get; set; } = 0.005;
}

public class ImportResolutionPolicy
{
    public ImportMatchMode MatchMode { get; set; }
    public PartNumberIdentityPolicy PartNumberPolicy { get; set; }
    /// <summary>
    /// Starts as a fresh instance holding the defaults above, so Tolerances is non-null unless a
    /// caller assigns null.
    /// </summary>
    public ImportTolerancePolicy Tolerances { get; set; } = new();
    public bool AllowDeleteOperations { get; set; }
    public bool AllowDeleteWhenReferenced { get; set; }
}

public class NaturalKeyFingerprint
{
    public required EntityKind Kind { get; set; }
    public required string Key { get; set; }
    /// <summary>
    /// The tolerance classes look up keys such as EncodedProfile, CenterlineRadius and CategoryPath
    /// here, while Key holds the fingerprint as one string.
    /// </summary>
    public IDictionary<string, string> Components { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

public class ImportEntitySnapshot
{
    public required EntityKind Kind { get; set; }
    public int? Id { get; set; }
    public Guid? Guid { get; set; }
    public required NaturalKeyFingerprint NaturalKey { get; set; }
    public string? DisplayName { get; set; }
    public IDictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public ISet<string> ExplicitClears { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public ISet<string> PresentColumns { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}

public class ImportEntityReference
{
    public required string ReferenceName { get; set; }
    public required EntityKind Kind { get; set; }
    public int? Id { get; set; }
    public Guid? Guid { get; set; }
    public required NaturalKeyFingerprint NaturalKey { get; set; }
    public IDictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

public class ImportResolutionRequest
{
    public required IReadOnlyList<ImportEntitySnapshot> IncomingEntities { get; set; }
    public required IReadOnlyList<ImportEntityReference> IncomingReferences { get; set; }
    public required ImportResolutionPolicy Policy { get; set; }
}
