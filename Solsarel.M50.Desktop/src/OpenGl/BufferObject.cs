using System;
using Silk.NET.OpenGLES;

namespace Solsarel.M50.Desktop.OpenGl;

/// <summary>
/// A GL buffer (vertex or element) filled once with static data; the constructor leaves it bound.
/// </summary>
public class BufferObject<TDataType> : IDisposable
	where TDataType : unmanaged
{
	private readonly uint _handle;
	private readonly BufferTargetARB _bufferType;
	private readonly GL _gl;

	public unsafe BufferObject(GL gl, Span<TDataType> data, BufferTargetARB bufferType)
	{
		_gl = gl;
		_bufferType = bufferType;
		_handle = _gl.GenBuffer();
		Bind();
		fixed (void* d = data)
		{
			_gl.BufferData(bufferType, (nuint)(data.Length * sizeof(TDataType)), d, BufferUsageARB.StaticDraw);
		}
	}

	public void Bind()
	{
		_gl.BindBuffer(_bufferType, _handle);
	}

	public void Dispose()
	{
		_gl.DeleteBuffer(_handle);
	}
}
