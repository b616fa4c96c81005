/*
 * Holds only a center point, which only the class itself can set.
 */
namespace Solsarel.M50.Desktop.Geometry;

public class Arc
{
	public Vector3d Center { get; private set; }
}
