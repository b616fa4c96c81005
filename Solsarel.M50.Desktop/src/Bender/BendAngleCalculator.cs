namespace Solsarel.M50.Desktop.Bender;

public static class BendAngleCalculator
{
    /// <summary>
    /// The angle the die has turned past the program's load angle; without a program the spindle
    /// position itself. Never below 0, so a die back at its load position reads 0.
    /// </summary>
    public static double Calculate(double spindlePositionDegrees, BendProgram? program)
    {
        return Math.Max(0, spindlePositionDegrees - (program?.LoadAngle ?? 0));
    }
}
