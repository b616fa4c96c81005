/*
 * Pairs a vertex position with its normal, six floats per vertex.
 */
using System.Numerics;

namespace Solsarel.M50.Desktop.OpenGl;

public struct VertexPn
{
	public Vector3 Position;
	public Vector3 Normal;

	public VertexPn(Vector3 position, Vector3 normal)
	{
		Position = position;
		Normal = normal;
	}
}
