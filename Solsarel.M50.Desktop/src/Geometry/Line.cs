/*
 * Models a straight segment between two points. Assigning either endpoint recomputes Direction and
 * Length from both current endpoints, so ValueAt works from the latest pair.
 */
namespace Solsarel.M50.Desktop.Geometry;

public class Line : ICurve
{
	private Vector3d _p0;
	private Vector3d _p1;

	public Vector3d P0
	{
		get => _p0;
		set
		{
			_p0 = value;
			this.UpdateProperties();
		}
	}


	public Vector3d P1
	{
		get => _p1;
		set
		{
			_p1 = value;
			this.UpdateProperties();
		}
	}

	public Vector3d Direction { get; private set; }
	public double Length { get; private set; }
	
	/// <summary>
	/// The parameter s scales Direction from P0, so with a unit-length direction, s equal to Length
	/// lands on P1.
	/// </summary>
	public Vector3d ValueAt(double s) => this.P0 + s * this.Direction;


	private void UpdateProperties()
	{
		this.Direction = Vector3d.Normalized(this.P1 - this.P0);
		this.Length = Vector3d.Distance(this.P1, this.P0);
	}
}
