using System;
using Silk.NET.OpenGLES;

namespace Solsarel.M50.Desktop.OpenGl;

/// <summary>
/// A GL error flag that was set by an earlier call.
/// </summary>
public class GlErrorException : Exception
{
	public GLEnum Error { get; }

	public GlErrorException(GLEnum error) : base($"OpenGL error {error} (0x{(int)error:X4})")
	{
		Error = error;
	}

	public static void ThrowIfError(GL gl)
	{
		var error = gl.GetError();
		if (error != GLEnum.NoError)
		{
			throw new GlErrorException(error);
		}
	}
}
