/*
 * Describes one control point of a tube by its index, geometry type, control point type, dimension
 * type and position, with a copy method and a member-by-member comparison.
 */
using Solsarel.M50.Desktop.Geometry;

namespace Solsarel.M50.Desktop.Tech;

public class TubeControlPoint
{
	public int Index { get; set; }
	public ControlGeometryType GeometryType { get; set; }
	public ControlPointType ControlPointType { get; set; }
	public ControlPointDimensionType DimensionType { get; set; }
	public Vector3d Position { get; set; }

	/// <summary>
	/// Sets all five members on the new instance, which are the same five that ValueEquals
	/// compares.
	/// </summary>
	public TubeControlPoint GetDeepCopy()
	{
		return new TubeControlPoint
		{
			Index = Index,
			GeometryType = GeometryType,
			Position = Position,
			ControlPointType = ControlPointType,
			DimensionType = DimensionType,
		};
	}

	public bool ValueEquals(TubeControlPoint other)
	{
		// Equality is decided by these five members alone.
		return Index == other.Index &&
		       GeometryType == other.GeometryType &&
		       ControlPointType == other.ControlPointType &&
		       DimensionType == other.DimensionType &&
		       Vector3d.Equals(Position, other.Position);
	}
}
