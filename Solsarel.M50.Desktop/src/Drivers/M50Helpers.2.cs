/*
 * Static conversions between encoder counts and degrees, plus a pressure-screw display string.
 */
using System;
using Solsarel.Core.Extensions;

namespace Solsarel.M50.Desktop.Drivers;

public static class M50Helpers
{
    public static double ConvertEncoderToDegrees(int value)
    {
        // 4096 counts make 360 degrees: 1024 becomes 90.0, and 100 becomes 8.8 after rounding.
        return Math.Round(value * 360d / 4096, 1);
    }

    public static int ConvertDegreesToEncoder(double value)
    {
        return (int)Math.Round(value * 4096d / 360, 0);
    }

    public static string GetPressureScrewString(double pressureScrewPosition, int nutPosition)
    {
        // Math.Abs drops the sign, so -1.5 and 1.5 give the same string.
        var pressureScrewString = Math.Abs(pressureScrewPosition).RoundToFraction(6).ToFractionWithDenominator(6);
        return $"{pressureScrewString} N{nutPosition}";
    }
}
