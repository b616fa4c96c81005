/*
 * Callers can use Supports to check a kind before calling AreEquivalent on two snapshots.
 */
namespace Solsarel.Domain.Exchange
{
    public interface IPhysicalEquivalenceComparer
    {
        bool Supports(EntityKind kind);
        bool AreEquivalent(ImportEntitySnapshot source, ImportEntitySnapshot target, ImportResolutionPolicy policy);
    }
}
