/*
 * Reduces a failed program's stderr to a short reason. For example, a last line of "dpkg: error:
 * disk full." gives "disk full". If nothing is left, the result is "exit code N".
 */
using System;
using System.Linq;

namespace Solsarel.Core;

public static class ProgramOutput
{
    public static string Reason(string error, int exitCode)
    {
        var last = error.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .LastOrDefault() ?? "";
        var reason = last[(last.LastIndexOf(": ", StringComparison.Ordinal) + 1)..].Trim().TrimEnd('.');
        return reason.Length > 0 ? reason : $"exit code {exitCode}";
    }
}
