/*
 * Result of a file name check: a refusal message, an existing file that may be overwritten, or no
 * change.
 */
namespace Solsarel.Core.Files;

public sealed record FileCheck(string? Refused = null, FileSystemInfo? Taken = null, bool Unchanged = false)
{
    public static FileCheck Clear { get; } = new();
}
