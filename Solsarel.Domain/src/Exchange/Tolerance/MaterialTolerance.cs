/*
 * Treats two Material snapshots as equivalent when their CategoryPath and Name components match as
 * trimmed, case-insensitive strings.
 */
namespace Solsarel.Domain.Exchange.Tolerance;

/// <summary>
///     Material matching tolerances (placeholder). Extend with alias/normalization rules as needed.
///     - Core naturalKey is "material code"
/// </summary>
public class MaterialTolerance : IEntityTolerance
{
    public EntityKind Kind => EntityKind.Material;

    public bool AreEquivalent(ImportEntitySnapshot a, ImportEntitySnapshot b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        if (a.Kind != EntityKind.Material || b.Kind != EntityKind.Material) return false;

        if (!StringEqual(a, b, "CategoryPath"))
            return false;

        if (!StringEqual(a, b, "Name")) return false;

        return true;
    }

    private static bool StringEqual(ImportEntitySnapshot a, ImportEntitySnapshot b, string key)
    {
        // Both keys must exist. Values are trimmed before comparison, so " Steel" equals "steel",
        // and two null or two blank values compare equal.
        if (a.NaturalKey.Components.TryGetValue(key, out var va) && b.NaturalKey.Components.TryGetValue(key, out var vb))
            return string.Equals(va?.Trim(), vb?.Trim(), StringComparison.OrdinalIgnoreCase);
        return false;
    }
}
