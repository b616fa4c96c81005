using System.Text.RegularExpressions;

namespace Solsarel.Core.Updates.Maintenance;

/// <summary>
/// Picks the newest bundled .deb of a package.
/// </summary>
public static class MaintenanceDebResolver
{
    /// <summary>
    /// The full path of the file matching the glob whose "version" group is highest, or null when
    /// the directory is missing or holds no match. Versions compare part by part, digits by value,
    /// so 1.10 is newer than 1.9.
    /// </summary>
    public static Task<string?> ResolveNewestAsync(string directory, string glob, Regex versionPattern,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!Directory.Exists(directory))
            return Task.FromResult<string?>(null);

        var newest = Directory.EnumerateFiles(directory, glob)
            .Select(path => (path, match: versionPattern.Match(Path.GetFileName(path))))
            .Where(x => x.match.Success)
            .OrderByDescending(x => x.match.Groups["version"].Value, VersionOrder)
            .Select(x => x.path)
            .FirstOrDefault();
        return Task.FromResult(newest);
    }

    private static readonly IComparer<string> VersionOrder = Comparer<string>.Create(Compare);

    internal static int Compare(string a, string b)
    {
        var left = Regex.Split(a, @"(\d+)");
        var right = Regex.Split(b, @"(\d+)");
        for (var i = 0; i < Math.Min(left.Length, right.Length); i++)
        {
            int c = long.TryParse(left[i], out var l) && long.TryParse(right[i], out var r)
                ? l.CompareTo(r)
                : string.CompareOrdinal(left[i], right[i]);
            if (c != 0)
                return c;
        }

        return left.Length.CompareTo(right.Length);
    }
}
