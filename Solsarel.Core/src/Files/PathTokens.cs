namespace Solsarel.Core.Files;

/// <summary>
/// Placeholders that stand for a program directory inside a stored path.
/// </summary>
public static class PathTokens
{
    public const string Machine = "${MACHINE}";
}
