/*
 * Extension helpers that compare doubles within a tolerance.
 */
using Solsarel.Core.Extensions;

namespace Solsarel.Domain.Exchange.Tolerance;

public static class ToleranceMath
{
    public const int DefaultRoundDecimals = 4;

    /// <summary>
    /// fuzzy equality checker (FP-safe)
    /// </summary>
    public static bool RoundAndFuzzyEqual(this double a, double b, double absoluteTolerance, int decimals = DefaultRoundDecimals)
    {
        // Both values are rounded first (at 4 decimals, 1.23456 becomes 1.2346) and then compared
        // with FuzzyEquals using the given tolerance.
        var ra = Math.Round(a, decimals);
        var rb = Math.Round(b, decimals);
        return ra.FuzzyEquals(rb, absoluteTolerance);
    }

    public static bool AngularEqual(this double aDegrees, double bDegrees, double toleranceDegrees)
    {
        // This is a plain difference with no wrap at 360, so 359.99 and 0.01 are 359.98 apart and
        // are not equal.
        return Math.Abs(aDegrees - bDegrees) <= toleranceDegrees;
    }
}
