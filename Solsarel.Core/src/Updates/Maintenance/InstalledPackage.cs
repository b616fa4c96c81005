namespace Solsarel.Core.Updates.Maintenance;

/// <summary>
/// What dpkg knows of one installed package, for the bundled-package maintenance tasks.
/// </summary>
internal static class InstalledPackage
{
    /// <summary>
    /// Null when dpkg has never known the package, true when it is fully installed at the given
    /// version or newer, false when it is older or not fully installed (half-installed,
    /// config-files).
    /// </summary>
    public static async Task<bool?> IsAtLeastAsync(IPrivilegedCommandRunner runner, string package,
        string version, CancellationToken cancellationToken)
    {
        // Prints, for example, "installed 1.4-2": the status word, one space, then the version.
        var query = await runner.RunAsync(["dpkg-query", "-W", "-f=${db:Status-Status} ${Version}", package], cancellationToken);
        // dpkg-query exits 1 when it finds no such package.
        if (query.ExitCode == 1) return null;
        if (!query.Succeeded) throw new InvalidOperationException($"Cannot query {package}: " + query.StdErr);
        var parts = query.StdOut.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2 || parts[0] != "installed") return false;
        var compare = await runner.RunAsync(["dpkg", "--compare-versions", parts[1], "ge", version], cancellationToken);
        // 0: installed is at least the bundled version, 1: it is older; anything else is an error.
        if (compare.ExitCode is not (0 or 1)) throw new InvalidOperationException($"Cannot compare {package} versions: " + compare.StdErr);
        return compare.ExitCode == 0;
    }

    /// <summary>
    /// The names of the installed kernel image packages whose name carries a release
    /// (linux-image-6.6.51+rpt-rpi-v8), without the meta packages (linux-image-rpi-v8). Empty
    /// on a machine without kernel packages or without dpkg.
    /// </summary>
    public static async Task<IReadOnlyList<string>> InstalledKernelsAsync(IPrivilegedCommandRunner runner,
        CancellationToken cancellationToken)
    {
        var query = await runner.RunAsync(["dpkg-query", "-W", "-f=${Package} ${db:Status-Status}\\n", "linux-image-*"], cancellationToken);
        if (!query.Succeeded) return [];
        return query.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split(' '))
            .Where(parts => parts.Length == 2 && parts[1] == "installed"
                            && parts[0].Length > KernelPrefix.Length && char.IsDigit(parts[0][KernelPrefix.Length]))
            .Select(parts => parts[0])
            .ToList();
    }

    public const string KernelPrefix = "linux-image-";
}
