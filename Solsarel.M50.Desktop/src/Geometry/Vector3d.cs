namespace Solsarel.M50.Desktop.Geometry;

/// <summary>
/// A point or direction in part space (double precision); stored in part files as X, Y, Z.
/// </summary>
public readonly record struct Vector3d(double X, double Y, double Z)
{
	public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

	public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
	public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
	public static Vector3d operator *(double s, Vector3d v) => new(s * v.X, s * v.Y, s * v.Z);

	public static Vector3d Normalized(Vector3d v) => (1.0 / v.Length) * v;

	public static double Distance(Vector3d a, Vector3d b) => (a - b).Length;
}
