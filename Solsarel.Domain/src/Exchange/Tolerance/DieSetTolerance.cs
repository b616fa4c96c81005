/*
 * Decides whether two DieSet snapshots describe the same die set by comparing their natural-key
 * components in a fixed order. Encoded profile, length unit and part number are compared first as
 * trimmed, case-insensitive strings. CenterlineRadius must then agree within 0.002 and Angle
 * within 0.05 degrees, and the first failed check returns false. A component that is missing or
 * blank, or a number that can't be parsed, makes the pair non-equivalent, so two snapshots that
 * both lack a value never match.
 */
using System.Globalization;

namespace Solsarel.Domain.Exchange.Tolerance;

/// <summary>
///     DieSet matching tolerances:
///     - Linear dimensions: ±0.002 inches
///     - Angles: ±0.05°
///     - Material name: case/trim-insensitive exact match (handled by domain)
/// </summary>
public class DieSetTolerance : IEntityTolerance
{
    public const double LinearToleranceInch = 0.002; // inches
    public const double AngularToleranceDegrees = 0.05; // degrees

    public EntityKind Kind => EntityKind.DieSet;

    public bool AreEquivalent(ImportEntitySnapshot a, ImportEntitySnapshot b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        // A kind mismatch returns false instead of throwing, so snapshots of any kind can be
        // passed in.
        if (a.Kind != EntityKind.DieSet || b.Kind != EntityKind.DieSet) return false;

        // EncodedProfile must be present and match first
        if (!StringEqual(a, b, "EncodedProfile"))
            return false;


        if (!StringEqual(a, b, "LengthUnitAbbreviation"))
            return false;

        // should have been taken care of in "naturalkey" finger print
        if (!StringEqual(a, b, "PartNumber"))
            return false;

        // Linear
        if (!CompareLinear(a, b, "CenterlineRadius", LinearToleranceInch)) return false;

        // Angular
        if (!CompareAngular(a, b, "Angle", AngularToleranceDegrees)) return false;

        return true;
    }

    private static bool StringEqual(ImportEntitySnapshot a, ImportEntitySnapshot b, string key)
    {
        // Both values must exist and be non-blank. Trimming and ignoring case make "In " equal to
        // "in".
        if (a.NaturalKey.Components.TryGetValue(key, out var va) && !string.IsNullOrWhiteSpace(va) &&
            b.NaturalKey.Components.TryGetValue(key, out var vb) && !string.IsNullOrWhiteSpace(vb))
            return string.Equals(va.Trim(), vb.Trim(), StringComparison.OrdinalIgnoreCase);
        return false;
    }

    private static bool CompareLinear(ImportEntitySnapshot a, ImportEntitySnapshot b, string key, double tolerance)
    {
        if (!TryGetDouble(a, key, out var va) || !TryGetDouble(b, key, out var vb))
            return false;

        // Both values are rounded to 4 decimals before the tolerance check, so 1.50004 becomes
        // 1.5.
        return ToleranceMath.RoundAndFuzzyEqual(va, vb, tolerance);
    }

    private static bool CompareAngular(ImportEntitySnapshot a, ImportEntitySnapshot b, string key, double tolerance)
    {
        if (!TryGetDouble(a, key, out var va) || !TryGetDouble(b, key, out var vb))
            return false;

        return ToleranceMath.AngularEqual(va, vb, tolerance);
    }

    private static bool TryGetDouble(ImportEntitySnapshot s, string key, out double value)
    {
        // Parsing uses NumberStyles.Float and the invariant culture, so "2.5" parses but "2,5"
        // does not, whatever the current culture is.
        if (s.NaturalKey.Components.TryGetValue(key, out var raw) && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return true;

        value = 0;
        return false;
    }
}
