/*
 * Parses an "S" encoded profile into a RectangularProfile with type code S, so a square shares the
 * rectangular model and its encoding. Position and suffix rules match the rectangular parser:
 * unit, width W, height H, then any of T, OCR and ICR. When the string stops right after the
 * width, the height is copied from the width.
 */
using Solsarel.Core.Extensions;

namespace Solsarel.Domain.MaterialProfiles;

public class SquareProfileParser : IProfileParser
{
    public string ProfileTypeCode => "S";

    public IProfile? Parse(string encodedProfile)
    {
        if (string.IsNullOrWhiteSpace(encodedProfile) || !encodedProfile.StartsWith(ProfileTypeCode))
            return null;

        //Square profile is just a Rectangular profile with the same height and width.
        var result = new RectangularProfile { ProfileTypeCode = ProfileCodeDefaults.SquareProfileCode };

        var profileValues = encodedProfile.Split('_');
        var length = profileValues.Length;

        if (length < 2)
            return result;

        if (profileValues[1].CompareUpperNoWhitespace(ProfileCodeDefaults.ProfileLengthUnitAbbreviationMetric) || profileValues[1].CompareUpperNoWhitespace(ProfileCodeDefaults.ProfileLengthUnitAbbreviationImperial))
            result.ProfileLengthUnitAbbreviation = profileValues[1].ToUpperInvariant();

        if (length < 3)
            return result;

        var (resultParseWidth, width) = ProfileCodeHelpers.ParseEncodedDouble(profileValues[2], "W");

        if (resultParseWidth)
            result.Width = width;

        // S_IN_2.0W gives a width and height of 2.0. The width is copied into the height only on
        // this early return.
        if (length < 4)
        {
            result.Height = result.Width;
            return result;
        }

        var (resultParseHeight, height) = ProfileCodeHelpers.ParseEncodedDouble(profileValues[3], "H");

        // With four or more segments, the height comes only from the H segment, so a failed parse
        // leaves it at 0.
        if (resultParseHeight)
            result.Height = height;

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

        // Each extra segment must match T, OCR or ICR. S_IN_2.0W_2.0H_0.125T has 5 segments and 5
        // known ones, so it is accepted.
        if (knownSegments != profileValues.Length)
            return null;

        return result;
    }
}
