/*
 * Keys the three tolerances by the kind each reports, so Supports is true only for those kinds and
 * AreEquivalent delegates to the source kind's tolerance. Call it only for supported kinds,
 * because the dictionary lookup throws for others.
 */
using Solsarel.Domain.Exchange.Tolerance;

namespace Solsarel.Domain.Exchange.Implementations;

/// <summary>
/// Decides physical equivalence with the tolerance of the entity's kind.
/// </summary>
public class DefaultPhysicalEquivalenceComparer(
    MaterialTolerance materialTolerance,
    MaterialProfileTolerance materialProfileTolerance,
    DieSetTolerance dieSetTolerance) : IPhysicalEquivalenceComparer
{
    private readonly IReadOnlyDictionary<EntityKind, IEntityTolerance> _tolerances =
        new IEntityTolerance[] { materialTolerance, materialProfileTolerance, dieSetTolerance }.ToDictionary(t => t.Kind);

    public bool Supports(EntityKind kind) => _tolerances.ContainsKey(kind);

    public bool AreEquivalent(ImportEntitySnapshot source, ImportEntitySnapshot target, ImportResolutionPolicy policy)
        => _tolerances[source.Kind].AreEquivalent(source, target);
}
