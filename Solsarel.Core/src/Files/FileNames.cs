using System.Globalization;

namespace Solsarel.Core.Files;

public static class FileNames
{
    public static char[] IllegalCharacters { get; } = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>
    /// Windows device names, matched in any case: "con", "Com1" and "LPT9" are all refused.
    /// </summary>
    private static readonly HashSet<string> Reserved = new(
        new[] { "CON", "PRN", "AUX", "NUL" }
            .Concat(Enumerable.Range(1, 9).Select(n => $"COM{n}"))
            .Concat(Enumerable.Range(1, 9).Select(n => $"LPT{n}")),
        StringComparer.OrdinalIgnoreCase);

    public const string LocalPrograms = "Local Programs";

    public static string IllegalCharacterDescription => string.Join("  ", IllegalCharacters);

    /// <remarks>
    /// APFS caps a name at 255 bytes, where Windows counts 255 characters, so
    /// names are measured in UTF-8 bytes.
    /// </remarks>
    public const int MaximumBytes = 255;

    /// <summary>
    /// Why the name cannot be a file's name, or null if it can, phrased to
    /// follow "<paramref name="what"/> must ". <paramref name="extension"/>
    /// is appended before counting the name's bytes: a name that fits alone
    /// may not fit enough to keep its extension.
    /// </summary>
    public static string? Problem(string name, string what = "Name", string extension = "")
    {
        if (string.IsNullOrWhiteSpace(name))
            return $"{what} must not be empty";
        // Any whitespace counts here, tabs included, though the message speaks of a space.
        if (char.IsWhiteSpace(name[0]) || char.IsWhiteSpace(name[^1]))
            return $"{what} must not start or end with a space";
        // A leading period hides the file on macOS and Linux.
        if (name.StartsWith('.'))
            return $"{what} must not start with a period";
        if (name.EndsWith('.'))
            return $"{what} must not end with a period";
        if (name.Any(char.IsControl))
            return $"{what} must not contain control characters";
        if (name.IndexOfAny(IllegalCharacters) >= 0)
            return $"{what} must not contain any of the following\r\n\r\n{IllegalCharacterDescription}";

        // Windows reads device names from the first dot, and ignores trailing
        // spaces on them.
        var device = name.Split('.')[0].TrimEnd();
        // "con .txt" yields the device "con"; "CON.tar.gz" yields "CON".
        if (Reserved.Contains(device))
            return $"{what} must not be {device.ToUpperInvariant()}: Windows reserves it";

        // A 100-character name written in three-byte characters is 300 bytes, and is refused.
        if (System.Text.Encoding.UTF8.GetByteCount(name + extension) > MaximumBytes)
            return $"{what} is too long";

        return null;
    }

    /// <summary>
    /// <paramref name="name"/> with <paramref name="extension"/> attached,
    /// unless it already ends in it: a file double-clicked in the browser
    /// comes with the extension Preview appended, and must come away with it
    /// intact.
    /// </summary>
    public static string WithExtension(string name, string extension) =>
        extension.Length > 0 && name.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
            ? name[..^extension.Length] + extension
            : name + extension;

    /// <summary>
    /// The order Finder uses: digits by value, not by their characters.
    /// </summary>
    /// <remarks>
    /// What decides it is whether the first differing character is a digit in
    /// both names. If both, nothing differs yet: so each gives up its whole
    /// run of digits, and the two numbers are compared by value instead of
    /// bytewise. Comparing the runs as text is how
    /// the two sort orders come apart: "IMG_20" before "IMG_3", for no reason
    /// Finder would show you. A single comparison decides "10" before "9";
    /// giving up only one digit at a time decides it "9" before "10", and
    /// carries on so with every name it asks about.
    /// </remarks>
    public static IComparer<string?> Order { get; } = Comparer<string?>.Create(Compare);

    private static int Compare(string? a, string? b)
    {
        // A null name sorts before any string, and two nulls are equal.
        if (a is null || b is null)
        {
            return a is not null ? 1 : b is not null ? -1 : 0;
        }
        var at = 0;
        var to = 0;
        while (at < a.Length && to < b.Length)
        {
            int start, zeroes;
            string from, toward;
            if (char.IsAsciiDigit(a[at]) && char.IsAsciiDigit(b[to]))
            {
                start = at;
                zeroes = to;
                while (at < a.Length && char.IsAsciiDigit(a[at])) at++;
                while (to < b.Length && char.IsAsciiDigit(b[to])) to++;
                // Leading zeros are dropped, so "007" and "7" tie here. The ordinal tie-break at
                // the end still orders them.
                from = a[start..at].TrimStart('0');
                toward = b[zeroes..to].TrimStart('0');
                // Runs are compared as text and never parsed, so numbers of any length cannot
                // overflow. Once zeros are gone, the longer run is the larger number.
                var by = from.Length == toward.Length
                    ? string.CompareOrdinal(from, toward)
                    : from.Length.CompareTo(toward.Length);
                if (by != 0)
                {
                    return by;
                }
                continue;
            }
            // If only one side has a digit here, its text run is empty and sorts first, so "2x"
            // comes before "ab".
            start = at;
            zeroes = to;
            while (at < a.Length && !char.IsAsciiDigit(a[at])) at++;
            while (to < b.Length && !char.IsAsciiDigit(b[to])) to++;
            var by2 = string.Compare(
                a[start..at], b[zeroes..to],
                CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);
            if (by2 != 0)
            {
                return by2;
            }
        }
        // A name that is a prefix of the other sorts first. Names that tie throughout, like "a7"
        // and "A007", fall back to ordinal order, so two different names are never equal.
        return at < a.Length || to < b.Length
            ? at >= a.Length ? -1 : 1
            : string.CompareOrdinal(a, b);
    }

    public static bool SameName(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);

    public static bool IsSameOrInside(string path, string directory)
    {
        path = Path.TrimEndingDirectorySeparator(path);
        directory = Path.TrimEndingDirectorySeparator(directory);
        // Ordinal and case-sensitive, unlike SameName. A root keeps its separator through the
        // trim, hence the check. The added separator keeps "/a/bc" from counting as inside "/a/b".
        return path.Equals(directory, StringComparison.Ordinal)
            || path.StartsWith(
                directory.EndsWith(Path.DirectorySeparatorChar) ? directory : directory + Path.DirectorySeparatorChar,
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Where <paramref name="path"/> ends up when <paramref name="oldPath"/> becomes
    /// <paramref name="newPath"/>, or null if it is not inside <paramref name="oldPath"/>.
    /// </summary>
    public static string? Moved(string path, string oldPath, string newPath)
    {
        if (!IsSameOrInside(path, oldPath))
        {
            return null;
        }
        // Moved("/a/b/c", "/a/b", "/x") gives "/x/c", and the old path itself gives "/x".
        var rest = Path.TrimEndingDirectorySeparator(path)[Path.TrimEndingDirectorySeparator(oldPath).Length..];
        return Path.TrimEndingDirectorySeparator(newPath) + rest;
    }
}
