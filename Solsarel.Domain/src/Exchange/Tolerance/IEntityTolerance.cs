/*
 * Kind gives the EntityKind an implementation handles, and AreEquivalent compares two snapshots of
 * that kind.
 */
namespace Solsarel.Domain.Exchange.Tolerance
{
    /// <summary>
    /// Per-entity-type equivalence logic.
    /// </summary>
    public interface IEntityTolerance
    {
        EntityKind Kind { get; }

        bool AreEquivalent(ImportEntitySnapshot a, ImportEntitySnapshot b);
    }
}
