using System;
using System.Collections.Generic;
using System.Numerics;

namespace Solsarel.M50.Desktop.OpenGl;

/// <summary>
/// Meshes for the part view: marker spheres, the gizmo's axis cylinder and the label quad.
/// </summary>
public static class GeometryGenerator
{
	public static Vector3 ToVector3(Solsarel.M50.Desktop.Geometry.Vector3d v) => new((float)v.X, (float)v.Y, (float)v.Z);

	/// <summary>
	/// A sphere around the origin from stackCount rings of latitude and sliceCount meridians; the
	/// normals point outward.
	/// </summary>
	public static (VertexPn[] vertices, uint[] indices) GenerateUvSphere(float radius, int sliceCount, int stackCount)
	{
		var vertices = new List<VertexPn>();
		for (int stack = 0; stack <= stackCount; stack++)
		{
			float phi = MathF.PI * stack / stackCount;
			for (int slice = 0; slice <= sliceCount; slice++)
			{
				float theta = 2f * MathF.PI * slice / sliceCount;
				var normal = new Vector3(MathF.Sin(phi) * MathF.Cos(theta), MathF.Cos(phi), MathF.Sin(phi) * MathF.Sin(theta));
				vertices.Add(new VertexPn(normal * radius, normal));
			}
		}

		var indices = new List<uint>();
		uint rowLength = (uint)sliceCount + 1;
		for (uint stack = 0; stack < stackCount; stack++)
		{
			for (uint slice = 0; slice < sliceCount; slice++)
			{
				uint a = stack * rowLength + slice;
				uint b = a + rowLength;
				indices.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
			}
		}

		return (vertices.ToArray(), indices.ToArray());
	}

	/// <summary>
	/// A closed cylinder along +Y from y = 0 to y = height. The indices come in three runs: the side
	/// (segments * 6), the bottom cap at y = 0 (segments * 3), then the top cap at y = height
	/// (segments * 3).
	/// </summary>
	public static (VertexPn[] vertices, uint[] indices) GenerateCylinder(float radius, float height, int segments)
	{
		var vertices = new List<VertexPn>();
		var indices = new List<uint>();
		uint n = (uint)segments;

		// Side: a bottom and a top vertex per segment, with radial normals.
		for (int i = 0; i < segments; i++)
		{
			float angle = 2f * MathF.PI * i / segments;
			var normal = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle));
			vertices.Add(new VertexPn(normal * radius, normal));
			vertices.Add(new VertexPn(normal * radius + new Vector3(0f, height, 0f), normal));
		}
		for (uint i = 0; i < n; i++)
		{
			uint j = (i + 1) % n;
			indices.AddRange(new[] { 2 * i, 2 * i + 1, 2 * j, 2 * j, 2 * i + 1, 2 * j + 1 });
		}

		AddCap(vertices, indices, radius, 0f, -Vector3.UnitY, segments);
		AddCap(vertices, indices, radius, height, Vector3.UnitY, segments);

		return (vertices.ToArray(), indices.ToArray());
	}

	private static void AddCap(List<VertexPn> vertices, List<uint> indices, float radius, float y, Vector3 normal, int segments)
	{
		uint center = (uint)vertices.Count;
		vertices.Add(new VertexPn(new Vector3(0f, y, 0f), normal));
		for (int i = 0; i < segments; i++)
		{
			float angle = 2f * MathF.PI * i / segments;
			vertices.Add(new VertexPn(new Vector3(radius * MathF.Cos(angle), y, radius * MathF.Sin(angle)), normal));
		}
		for (uint i = 0; i < segments; i++)
		{
			uint j = (i + 1) % (uint)segments;
			indices.AddRange(new[] { center, center + 1 + i, center + 1 + j });
		}
	}

	/// <summary>
	/// A size x size quad in the XY plane centred on the origin, five floats a vertex (position,
	/// then UV). V runs downward (0 at the top edge), as the rows of an uploaded bitmap do.
	/// </summary>
	public static (float[] vertices, uint[] indices) GenerateLabelQuad(float size)
	{
		float h = size * 0.5f;
		var vertices = new[]
		{
			-h, -h, 0f, 0f, 1f,
			 h, -h, 0f, 1f, 1f,
			 h,  h, 0f, 1f, 0f,
			-h,  h, 0f, 0f, 0f,
		};
		var indices = new uint[] { 0, 1, 2, 2, 3, 0 };
		return (vertices, indices);
	}
}
