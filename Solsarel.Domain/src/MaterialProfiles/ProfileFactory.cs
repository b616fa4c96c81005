namespace Solsarel.Domain.MaterialProfiles;

/// <summary>
///     This factory handles the mapping of a parser based on the suffix code
///     for the whole profile.
/// </summary>
public class ProfileFactory : IProfileFactory
{
    private readonly Dictionary<string, IProfileParser> _profileParserMap = [];

    /// <summary>
    /// Two parsers with the same ProfileTypeCode make Dictionary.Add throw here.
    /// </summary>
    public ProfileFactory(IEnumerable<IProfileParser> profileParsers)
    {
        //loop through the profile parsers (likely been injected via DI) and hold as a ref for later use when called in the Create method.
        foreach (var profileParser in profileParsers)
            _profileParserMap.Add(profileParser.ProfileTypeCode, profileParser);
    }

    public IProfile? Create(string encodedProfile)
    {
        var profileCode = encodedProfile;
        // With no underscore, or one at index 0, the whole string is used as the lookup code.
        var profileCodeEnd = encodedProfile.IndexOf('_');

        //parse the part of the encoded profile that determines the profile type 'M', 'R', 'S', 'B', etc...
        if (profileCodeEnd > 0)
            profileCode = encodedProfile[..profileCodeEnd];

        //try to Get a profile parser for the profile code
        if (!_profileParserMap.TryGetValue(profileCode, out var profileParser))
            return null;

        // The code match is case-sensitive, so "r_IN_2.0OD" finds no parser and returns null.
        return profileParser.Parse(encodedProfile);
    }
}
