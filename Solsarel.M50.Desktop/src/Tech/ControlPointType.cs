/*
 * Separates calculated control points from user-defined ones.
 */
namespace Solsarel.M50.Desktop.Tech
{
    public enum ControlPointType
    {
        Calculated,
        UserDefined
    }
}
