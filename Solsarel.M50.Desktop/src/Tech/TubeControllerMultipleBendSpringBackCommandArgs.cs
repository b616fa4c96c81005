/*
 * Carries a bend angle and an optional spring angle, which may be null.
 */
namespace Solsarel.M50.Desktop.Tech;

public class TubeControllerMultipleBendSpringBackCommandArgs
{
	public double BendAngle { get; init; }
	public double? SpringAngle { get; init; }
}
