/*
 * Builds a natural key per kind. Each kind lists labelled columns with a normaliser, and each
 * column's raw component is normalised, or left empty when absent or null. The parts are joined as
 * LABEL=value with '|'. Materials key on category and name, and profiles on category and encoded
 * profile. Die sets key on profile, unit, radius and angle, adding the part number only under the
 * strict policy; other kinds get an empty key.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Solsarel.Domain.Exchange.Implementations;

/// <summary>
/// Natural keys in one comparable form whatever their source: text trimmed, single-spaced and
/// upper-cased, category paths with "/" separators and no empty segments, numbers in their
/// shortest round-trip form ("4.500" and "4.5" give "4.5").
/// </summary>
public class DefaultNaturalKeyCanonicalizer : INaturalKeyCanonicalizer
{
    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);

    public string NormalizeCategoryPath(string path)
    {
        // Backslashes become slashes first, so " \Steel\ /tube " gives "STEEL/TUBE": blank
        // segments drop, and each remaining segment is trimmed, single-spaced and upper-cased.
        var segments = path.Replace('\\', '/')
                           .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                           .Select(NormalizeText);
        return string.Join('/', segments);
    }

    public string NormalizeText(string value) => Whitespace.Replace(value.Trim(), " ").ToUpperInvariant();

    public NaturalKeyFingerprint BuildNaturalKey(ImportEntitySnapshot entity, ImportResolutionPolicy policy)
        => Build(entity.Kind, entity.NaturalKey.Components, policy);

    public NaturalKeyFingerprint BuildNaturalKey(ImportEntityReference reference, ImportResolutionPolicy policy)
        => Build(reference.Kind, reference.NaturalKey.Components, policy);

    private NaturalKeyFingerprint Build(EntityKind kind, IDictionary<string, string> components, ImportResolutionPolicy policy)
    {
        // Under the advisory part-number policy a part number does not identify a die set.
        (string Label, string Column, Func<string, string> Normalize)[] parts = kind switch
        {
            EntityKind.Material => [("CATEGORY", "CategoryPath", NormalizeCategoryPath), ("NAME", "Name", NormalizeText)],
            EntityKind.MaterialProfile => [("CATEGORY", "CategoryPath", NormalizeCategoryPath), ("PROFILE", "EncodedProfile", NormalizeText)],
            EntityKind.DieSet => policy.PartNumberPolicy == PartNumberIdentityPolicy.Strict
                ? [("PROFILE", "EncodedProfile", NormalizeText), ("UNIT", "LengthUnitAbbreviation", NormalizeText), ("CLR", "CenterlineRadius", NormalizeNumber), ("ANGLE", "Angle", NormalizeNumber), ("PART", "PartNumber", NormalizeText)]
                : [("PROFILE", "EncodedProfile", NormalizeText), ("UNIT", "LengthUnitAbbreviation", NormalizeText), ("CLR", "CenterlineRadius", NormalizeNumber), ("ANGLE", "Angle", NormalizeNumber)],
            _ => []
        };

        // Case-insensitive for the columns it holds; every listed column gets an entry, with
        // missing ones as empty text.
        var canonical = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (_, column, normalize) in parts)
            canonical[column] = components.TryGetValue(column, out var raw) && raw is not null ? normalize(raw) : string.Empty;

        return new NaturalKeyFingerprint
        {
            Kind = kind,
            Key = string.Join('|', parts.Select(p => $"{p.Label}={canonical[p.Column]}")),
            Components = canonical
        };
    }

    private string NormalizeNumber(string value)
    {
        // Parsed with the invariant culture, so "4.500" and "4.5" both give "4.5", while text that
        // does not parse, such as "4,5", is compared as normalised text.
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            ? number.ToString("R", CultureInfo.InvariantCulture)
            : NormalizeText(value);
    }
}
