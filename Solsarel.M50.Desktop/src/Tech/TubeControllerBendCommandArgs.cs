/*
 * Pairs a bend number with an argument of any type, and the argument must be set.
 */
namespace Solsarel.M50.Desktop.Tech;

public class TubeControllerBendCommandArgs<T>
{
	public int BendNumber { get; init; }
	public required T Argument { get; init; }
}
