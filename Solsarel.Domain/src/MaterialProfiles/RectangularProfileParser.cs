/*
 * Parses an "M" encoded profile, such as M_IN_1.9857W_1.0636H_0.1875T, into a RectangularProfile.
 * ProfileFactory picks this parser by the text before the first underscore. The unit, width and
 * height segments are read by position, and the optional T, OCR and ICR parts are then found by
 * suffix.
 */
using Solsarel.Core.Extensions;

namespace Solsarel.Domain.MaterialProfiles;

public class RectangularProfileParser : IProfileParser
{
    public string ProfileTypeCode => "M";

    public IProfile? Parse(string encodedProfile)
    {
        if (string.IsNullOrWhiteSpace(encodedProfile) || !encodedProfile.StartsWith(ProfileTypeCode))
            return null;

        var result = new RectangularProfile();
        var profileValues = encodedProfile.Split('_');
        var length = profileValues.Length;

        // Short inputs return a partly filled profile rather than null. "M" on its own gives all
        // zeros and no unit.
        if (length < 2)
            return result;

        // The unit is stored upper-cased only when it matches MM or IN. Any other text leaves the
        // unit empty, but the segment still counts as known.
        if (profileValues[1].CompareUpperNoWhitespace(ProfileCodeDefaults.ProfileLengthUnitAbbreviationMetric) || profileValues[1].CompareUpperNoWhitespace(ProfileCodeDefaults.ProfileLengthUnitAbbreviationImperial))
            result.ProfileLengthUnitAbbreviation = profileValues[1].ToUpperInvariant();

        if (length < 3)
            return result;

        var (resultParseWidth, width) = ProfileCodeHelpers.ParseEncodedDouble(profileValues[2], "W");

        if (resultParseWidth)
            result.Width = width;

        if (length < 4)
            return result;

        var (resultParseHeight, height) = ProfileCodeHelpers.ParseEncodedDouble(profileValues[3], "H");

        if (resultParseHeight)
            result.Height = height;

        // The first four segments count as known whether or not width and height parsed. Each
        // segment after them must match T, OCR or ICR.
        const int count_of_known = 4;
        var knownSegments = count_of_known;

        var (resultParseWallThickness, wallThickness) = ProfileCodeHelpers.ParseEncodedDoubleFromList("T", profileValues, count_of_known);

        if (resultParseWallThickness)
        {
            result.WallThickness = wallThickness;
            knownSegments += 1;
        }

        var (resultParseOuterCornerRadius, outerCornerRadius) = ProfileCodeHelpers.ParseEncodedDoubleFromList("OCR", profileValues, count_of_known);

        if (resultParseOuterCornerRadius)
        {
            knownSegments += 1;
            result.OuterCornerRadius = outerCornerRadius;
        }

        var (resultParseInnerCornerRadius, innerCornerRadius) = ProfileCodeHelpers.ParseEncodedDoubleFromList("ICR", profileValues, count_of_known);

        if (resultParseInnerCornerRadius)
        {
            knownSegments += 1;
            result.InnerCornerRadius = innerCornerRadius;
        }

        // An extra segment that matches nothing gives null. M_IN_2.0W_1.0H_0.1T_0.2T has 6
        // segments, but only the first T is counted, so 5 ≠ 6.
        if (knownSegments != profileValues.Length)
            return null;

        return result;
    }
}
