using System.Globalization;
using Solsarel.Core.Extensions;

namespace Solsarel.Domain.MaterialProfiles;

/// <summary>
///     This profile handles Square (S) and Rectangular Tube (M) types.
/// </summary>
/// <remarks>
///     Example encoded profile codes
///     Square Tube 1.9857" Sq, -> 'S_IN_1.9857W_0.1875T'
///     Rectangular Tube: 1.9857" Wide x 1.0636" High, -> 'M_IN_1.9857W_1.0636H_0.1875T'
/// </remarks>
public class RectangularProfile : IProfile
{
    //M_IN_1.9857W_1.0636H_0.1875T
    //We identify below as Outside Height and Width - committee recommendation
    //IMHO, this is questionable with the presents of a wall thickness. We are going to default to an outer wall measurement to be true to committee identification.

    /// <summary>
    ///     This is the height dimension of the profile.
    /// </summary>
    public double Height { get; set; }

    /// <summary>
    ///     This is the width dimension of the profile. For Square tubes, this will be the only dimension provided and is used for both height and width.
    /// </summary>
    public double Width { get; set; }

    /// <summary>
    ///     This is the wall thickness dimension of the profile.
    /// </summary>
    public double WallThickness { get; set; }

    /// <summary>
    ///     The inner corner bend radius dimension of the profile if applicable.
    /// </summary>
    public double InnerCornerRadius { get; set; }

    /// <summary>
    ///     The outer corner bend radius dimension of the profile if applicable.
    /// </summary>
    public double OuterCornerRadius { get; set; }

    /// <summary>
    /// Set to the square code by SquareProfileParser; this value drives the switches below and the
    /// encoded prefix.
    /// </summary>
    public string ProfileTypeCode { get; set; } = ProfileCodeDefaults.RectangularProfileCode;

    /// <summary>
    /// Empty unless the unit segment parsed as MM or IN; an empty value still leaves its separators
    /// in the encoded string, giving "M__...".
    /// </summary>
    public string ProfileLengthUnitAbbreviation { get; set; } = string.Empty;

    /// <inheritdoc />
    /// <remarks>
    ///     Square tubes are defined as 1.875 SQ and Rectangular tube as 1.9857 Wide by 1.0636 High - or - 1.9857W x 1.0635H
    /// </remarks>
    public string GetOutsideDimensionDescription()
    {
        // Any type code other than S or M gives an empty outside description.
        return ProfileTypeCode switch
        {
            //1.9857SQ
            ProfileCodeDefaults.SquareProfileCode => $"{Width.ToString(ProfileCodeDefaults.ProfileCodeLengthFormat)}SQ",

            //1.9857W x 1.0636H
            ProfileCodeDefaults.RectangularProfileCode => $"{Width.ToString(ProfileCodeDefaults.ProfileCodeLengthFormat)}W x {Height.ToString(ProfileCodeDefaults.ProfileCodeLengthFormat)}H",

            _ => string.Empty
        };
    }

    /// <inheritdoc />
    /// <example>
    ///     1.9857W x 1.0636H 0.1785T --> Rectangular tube example of dimensions.
    ///     1.9857SQ 0.1785T --> Square tube example of dimensions.
    /// </example>
    public string GetFullDimensionDescription()
    {
        return $"{GetOutsideDimensionDescription()} {WallThickness.ToString(ProfileCodeDefaults.ProfileCodeLengthFormat)}T";
    }

    /// <inheritdoc />
    public string GetEncodedProfile()
    {
        // Width and height are always written, even when zero; the optional parts follow in T,
        // OCR, ICR order.
        var result = $"{ProfileTypeCode}_{ProfileLengthUnitAbbreviation}_{Width.ToString(ProfileCodeDefaults.ProfileCodeLengthFormat, CultureInfo.InvariantCulture)}W" +
                     $"_{Height.ToString(ProfileCodeDefaults.ProfileCodeLengthFormat, CultureInfo.InvariantCulture)}H";

        // Zero or negative values are left out, so a parse of the output leaves these at 0.
        if (!WallThickness.FuzzyEquals(0) && WallThickness > 0)
            result += "_" + WallThickness.ToString(ProfileCodeDefaults.ProfileCodeLengthFormat, CultureInfo.InvariantCulture) + "T";

        if (!OuterCornerRadius.FuzzyEquals(0) && OuterCornerRadius > 0)
            result += "_" + OuterCornerRadius.ToString(ProfileCodeDefaults.ProfileCodeLengthFormat, CultureInfo.InvariantCulture) + "OCR";

        if (!InnerCornerRadius.FuzzyEquals(0) && InnerCornerRadius > 0)
            result += "_" + InnerCornerRadius.ToString(ProfileCodeDefaults.ProfileCodeLengthFormat, CultureInfo.InvariantCulture) + "ICR";

        return result;
    }
}
