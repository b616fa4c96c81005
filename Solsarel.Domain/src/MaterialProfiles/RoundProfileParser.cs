/*
 * Parses an "R" encoded profile, such as R_IN_2.0OD_0.125T, into a RoundProfile. Segments are read
 * by position: the unit, then the outside diameter with suffix OD, then the wall thickness with
 * suffix T.
 */
using Solsarel.Core.Extensions;

namespace Solsarel.Domain.MaterialProfiles;

public class RoundProfileParser : IProfileParser
{
    public string ProfileTypeCode => "R";

    public IProfile? Parse(string encodedProfile)
    {
        if (string.IsNullOrWhiteSpace(encodedProfile) || !encodedProfile.StartsWith(ProfileTypeCode))
            return null;

        var result = new RoundProfile();
        var profileValues = encodedProfile.Split('_');
        var length = profileValues.Length;

        // Missing or unparsable segments leave their values at 0 instead of failing, and segments
        // after the fourth are ignored. Only a blank input or one not starting with "R" gives
        // null.
        if (length < 2)
            return result;

        if (profileValues[1].CompareUpperNoWhitespace(ProfileCodeDefaults.ProfileLengthUnitAbbreviationMetric) || profileValues[1].CompareUpperNoWhitespace(ProfileCodeDefaults.ProfileLengthUnitAbbreviationImperial))
            result.ProfileLengthUnitAbbreviation = profileValues[1].ToUpperInvariant();

        if (length < 3)
            return result;

        var (resultParseOd, od) = ProfileCodeHelpers.ParseEncodedDouble(profileValues[2], "OD");

        if (resultParseOd)
            result.OutsideDiameter = od;

        if (length < 4)
            return result;

        var (resultParseWallThickness, wallThickness) = ProfileCodeHelpers.ParseEncodedDouble(profileValues[3], "T");

        if (resultParseWallThickness)
            result.WallThickness = wallThickness;

        return result;
    }
}
