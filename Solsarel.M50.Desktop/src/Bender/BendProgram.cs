namespace Solsarel.M50.Desktop.Bender;

/// <summary>
/// The bend the drive is running: the die starts at LoadAngle and turns TargetAngle (bend angle
/// plus springback) further, so the spindle target is LoadAngle + TargetAngle degrees.
/// </summary>
public record BendProgram(int BendNumber, double BendAngle, double SpringAngle, double LoadAngle)
{
    public double TargetAngle => BendAngle + SpringAngle;

    public double SpindleTargetDegrees => LoadAngle + TargetAngle;
}
