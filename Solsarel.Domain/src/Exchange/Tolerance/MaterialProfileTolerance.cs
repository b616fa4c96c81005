/*
 * Treats two MaterialProfile snapshots as equivalent when their CategoryPath and EncodedProfile
 * components match as trimmed, case-insensitive strings. No numeric tolerance is applied.
 */
namespace Solsarel.Domain.Exchange.Tolerance;

/// <summary>
///     MaterialProfile matching tolerances:
///     - Exact encoded profile string match (no dimension math)
/// </summary>
public class MaterialProfileTolerance : IEntityTolerance
{
    public EntityKind Kind => EntityKind.MaterialProfile;

    public bool AreEquivalent(ImportEntitySnapshot a, ImportEntitySnapshot b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        if (a.Kind != EntityKind.MaterialProfile || b.Kind != EntityKind.MaterialProfile) return false;

        if (!StringEqual(a, b, "CategoryPath"))
            return false;

        if (!StringEqual(a, b, "EncodedProfile"))
            return false;

        return true;
    }

    private static bool StringEqual(ImportEntitySnapshot a, ImportEntitySnapshot b, string key)
    {
        // The key must be present on both sides. Unlike the DieSet check, blank or null values are
        // accepted here: two null values compare equal, and a key missing from either side returns
        // false.
        if (a.NaturalKey.Components.TryGetValue(key, out var va) && b.NaturalKey.Components.TryGetValue(key, out var vb))
            return string.Equals(va?.Trim(), vb?.Trim(), StringComparison.OrdinalIgnoreCase);
        return false;
    }
}
