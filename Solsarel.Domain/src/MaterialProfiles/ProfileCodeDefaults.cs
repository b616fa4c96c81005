/*
 * Holds the codes and formats shared by the profile parsers and profiles: the one-letter type
 * codes, the MM and IN unit abbreviations, and the number format used for encoded lengths.
 */
namespace Solsarel.Domain.MaterialProfiles;

public static class ProfileCodeDefaults
{
    public const string RoundProfileCode = "R";
    public const string RectangularProfileCode = "M";
    public const string SquareProfileCode = "S";
    public const string PlateProfileCode = "B";

    public const string ProfileLengthUnitAbbreviationMetric = "MM";
    public const string ProfileLengthUnitAbbreviationImperial = "IN";

    /// <summary>
    /// Gives at least one decimal and at most six, so 2 prints as "2.0" and 1.9857 as "1.9857".
    /// </summary>
    public const string ProfileCodeLengthFormat = "0.0#####";

    public const string ProfileNameSquare = "Square";
    public const string ProfileNameRound = "Round";
    public const string ProfileNameRectangular = "Rectangular";

    /// <summary>
    /// Maps three display names to codes. The plate code B has no name entry, and the keys compare
    /// case-sensitively.
    /// </summary>
    public static readonly Dictionary<string, string> ProfileNameToCodeMap = new()
    {
        { ProfileNameRound, RoundProfileCode },
        { ProfileNameRectangular, RectangularProfileCode },
        { ProfileNameSquare, SquareProfileCode }
    };
}
