using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Solsarel.Domain.MaterialProfiles;

public static class ProfileCodeHelpers
{
    /// <summary>
    /// The suffix match ignores case, and the number is parsed with the invariant culture, so
    /// "1.5W" reads the same under any current culture.
    /// </summary>
    public static (bool, double) ParseEncodedDouble(string encodedValue, string suffix)
    {
        if (!encodedValue.EndsWith(suffix, StringComparison.InvariantCultureIgnoreCase))
            return (false, 0);

        //try to parse the value while stripping off the suffix - 'W', 'H', 'OD' etc...
        if (!double.TryParse(encodedValue.AsSpan()[..^suffix.Length], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            return (false, 0);

        return (true, value);
    }

    /// <summary>
    /// Returns the first entry from the start index on that ends with the suffix and parses; later
    /// matches are ignored.
    /// </summary>
    public static (bool, double) ParseEncodedDoubleFromList(string suffix, IList<string> list, int startingListIndex)
    {
        for (int i = startingListIndex; i < list.Count; i++)
        {
            var (success, value) = ParseEncodedDouble(list[i], suffix);

            if (success)
                return (true, value);
        }

        return (false, 0);
    }
}
