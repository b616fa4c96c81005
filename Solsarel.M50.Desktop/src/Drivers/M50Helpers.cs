/*
 * Extension helpers convert between encoder counts and degrees at 4096 counts per turn, and format
 * pressure-screw positions.
 */
using System;
using Solsarel.Core.Extensions;

namespace Solsarel.M50.Desktop.Drivers;

public static class M50Helpers
{
    /// <summary>
    /// Example: 1024 counts gives 1024 × 360 / 4096 = 90.0.
    /// </summary>
    public static double ConvertEncoderToDegrees(this int value) => Math.Round(value * 360.0 / 4096.0, 1);

    public static int ConvertDegreesToEncoder(this double value) => (int)Math.Round(value * 4096.0 / 360.0);

    public static string GetPressureScrewString(double pressureScrewPosition, int nutPosition)
    {
        // The sign is dropped before rounding to sixths.
        var nut = Math.Abs(pressureScrewPosition).RoundToFraction(6).ToFractionWithDenominator(6);

        return $"{nut} N{nutPosition}";
    }
}
