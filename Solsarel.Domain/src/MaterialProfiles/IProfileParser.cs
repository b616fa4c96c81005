namespace Solsarel.Domain.MaterialProfiles;

/// <summary>
///     This interface handle properly parsing a <see cref="Common.MaterialProfileEntity" /> encoded profile string.
///     e.g.
///     'M_IN_1.9857W_1.0636H_0.1875T_0.125OCR_0.166ICR' for a rectangular/square
///     'R_IN_2.0OD_0.125T' for a round profile
/// </summary>
public interface IProfileParser
{
    /// <summary>
    /// Key the ProfileFactory uses to pick this parser; it must be unique across all registered
    /// parsers.
    /// </summary>
    string ProfileTypeCode { get; }

    /// <summary>
    /// Returns null when the string is not for this parser or is rejected; a short but
    /// well-prefixed string may still give a partly filled profile.
    /// </summary>
    IProfile? Parse(string encodedProfile);
}
