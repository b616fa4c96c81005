using System;
using System.Numerics;

namespace Solsarel.M50.Desktop.OpenGl;

/// <summary>
/// View and projection matrices for the part view (System.Numerics row-vector convention).
/// </summary>
public class Camera
{
	/// <summary>
	/// Vertical field of view in radians.
	/// </summary>
	public float FieldOfView { get; set; } = MathF.PI / 3f;

	public Matrix4x4 ViewMatrix { get; private set; } = Matrix4x4.Identity;
	public Matrix4x4 ProjectionMatrix { get; private set; } = Matrix4x4.Identity;

	public void SetPose(Vector3 position, Vector3 target, Vector3 up)
	{
		ViewMatrix = Matrix4x4.CreateLookAt(position, target, up);
	}

	/// <summary>
	/// An orthographic projection showing halfHeight above and below the view centre, and
	/// halfHeight * aspectRatio to either side.
	/// </summary>
	public void SetOrthographic(float aspectRatio, float halfHeight, float nearPlane, float farPlane)
	{
		ProjectionMatrix = Matrix4x4.CreateOrthographic(2f * halfHeight * aspectRatio, 2f * halfHeight, nearPlane, farPlane);
	}
}
