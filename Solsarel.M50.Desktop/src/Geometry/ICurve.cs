/*
 * Declares a curve that yields a 3D point for parameter s.
 */
namespace Solsarel.M50.Desktop.Geometry
{
    public interface ICurve
    {
        public Vector3d ValueAt(double s);
    }
}
