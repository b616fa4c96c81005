using System.Globalization;
using Solsarel.Core.Extensions;

namespace Solsarel.Domain.MaterialProfiles;

/// <summary>
///     This profile handles a round profile with C-NNNN format.
/// </summary>
/// <remarks>
///     Example encoded profile code
///     Tube 2.0OD: -> 'R_IN_2.0OD_0.125T'
/// </remarks>
public class RoundProfile : IProfile
{
    public string ProfileTypeCode => ProfileCodeDefaults.RoundProfileCode;

    public double OutsideDiameter { get; set; }

    public double WallThickness { get; set; }

    /// <summary>
    /// Derived and never stored; for 2.0 OD and 0.125 T it gives 1.75, and it goes negative if the
    /// wall exceeds half the diameter.
    /// </summary>
    public double InsideDiameter => OutsideDiameter - 2 * WallThickness;

    public string ProfileLengthUnitAbbreviation { get; set; } = string.Empty;

    /// <inheritdoc />
    /// <example>
    ///     Tube 2.0OD -> 2.0OD
    /// </example>
    public string GetOutsideDimensionDescription()
    {
        return $"{OutsideDiameter.ToString(ProfileCodeDefaults.ProfileCodeLengthFormat)}OD";
    }

    /// <inheritdoc />
    /// <example>
    ///     2.0OD 0.125T
    /// </example>
    public string GetFullDimensionDescription()
    {
        return $"{GetOutsideDimensionDescription()} {WallThickness.ToString(ProfileCodeDefaults.ProfileCodeLengthFormat)}T";
    }

    /// <inheritdoc />
    public string GetEncodedProfile()
    {
        // No length check is done here; RoundProfileParser reads the wall only from index 3.
        var result = $"{ProfileTypeCode}_{ProfileLengthUnitAbbreviation}_{OutsideDiameter.ToString(ProfileCodeDefaults.ProfileCodeLengthFormat, CultureInfo.InvariantCulture)}OD";

        // A zero or negative wall is left out, giving for example "R_IN_2.0OD".
        if (!WallThickness.FuzzyEquals(0) && WallThickness > 0)
            result += "_" + WallThickness.ToString(ProfileCodeDefaults.ProfileCodeLengthFormat, CultureInfo.InvariantCulture) + "T";

        return result;
    }
}
