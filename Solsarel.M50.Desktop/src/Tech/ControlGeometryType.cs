/*
 * Names control geometry positions: start, bend inside, bend outside, end.
 */
namespace Solsarel.M50.Desktop.Tech
{
    public enum ControlGeometryType
    {
        Start,
        BendInside,
        BendOutside,
        End
    }
}
