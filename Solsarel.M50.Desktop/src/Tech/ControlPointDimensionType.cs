/*
 * Lists how control point dimensions are given: absolute, relative, or length-angle.
 */
namespace Solsarel.M50.Desktop.Tech
{
    public enum ControlPointDimensionType
    {
        Absolute,
        Relative,
        LengthAngle,
    }
}
