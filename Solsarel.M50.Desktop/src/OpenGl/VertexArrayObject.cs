using System;
using Silk.NET.OpenGLES;

namespace Solsarel.M50.Desktop.OpenGl;

/// <summary>
/// Binding the VBO and EBO right after creation stores the index buffer in this VAO's state.
/// </summary>
public class VertexArrayObject<TVertexType, TIndexType> : IDisposable
	where TVertexType : unmanaged
	where TIndexType : unmanaged
{
	private uint _handle;
	private GL _gl;

	public VertexArrayObject(GL gl, BufferObject<TVertexType> vbo, BufferObject<TIndexType> ebo)
	{
		_gl = gl;
		_handle = _gl.GenVertexArray();
		Bind();
		vbo.Bind();
		ebo.Bind();
	}

	// offSet is the offset in multiples of the size of the vertex element type.
	public unsafe void VertexAttributePointer(uint index, int count, VertexAttribPointerType type, uint vertexSize, int offSet)
	{
		// vertexSize and offSet are counted in elements of TVertexType and converted to bytes here.
		// For position + normal floats the vertex size is 6: position is at offset 0, normal at offset 3.
		_gl.VertexAttribPointer(index, count, type, false, vertexSize * (uint)sizeof(TVertexType), (void*)(offSet * sizeof(TVertexType)));
		_gl.EnableVertexAttribArray(index);
	}

	public void Bind()
	{
		_gl.BindVertexArray(_handle);
	}

	public void UnBind()
	{
		_gl.BindVertexArray(0);
	}

	public void Dispose()
	{
		_gl.DeleteVertexArray(_handle);
	}
}
