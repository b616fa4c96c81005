// STAND-IN for the Silk.NET.OpenGLES package's enums (see GL.cs): only the members used, with the
// GL ES values, which are those of the served Silk.NET.OpenGL enums they are cast to.
namespace Silk.NET.OpenGLES;

public enum GLEnum
{
	NoError = 0,
	True = 1,
	Less = 0x0201,
	Linear = 0x2601,
	ClampToEdge = 0x812F,
}

public enum GetPName { DepthFunc = 0x0B74 }

public enum EnableCap { CullFace = 0x0B44, DepthTest = 0x0B71, Blend = 0x0BE2 }

[System.Flags]
public enum ClearBufferMask { DepthBufferBit = 0x0100, ColorBufferBit = 0x4000 }

public enum DepthFunction { Lequal = 0x0203 }

public enum BlendingFactor { SrcAlpha = 0x0302, OneMinusSrcAlpha = 0x0303 }

public enum PrimitiveType { Triangles = 0x0004 }

public enum DrawElementsType { UnsignedInt = 0x1405 }

public enum VertexAttribPointerType { Float = 0x1406 }

public enum ProgramPropertyARB { LinkStatus = 0x8B82 }

public enum ShaderType { FragmentShader = 0x8B30, VertexShader = 0x8B31 }

public enum ShaderParameterName { CompileStatus = 0x8B81 }

public enum BufferTargetARB { ArrayBuffer = 0x8892, ElementArrayBuffer = 0x8893 }

public enum BufferUsageARB { StaticDraw = 0x88E4 }

public enum TextureUnit { Texture0 = 0x84C0 }

public enum TextureTarget { Texture2D = 0x0DE1 }

public enum TextureParameterName { TextureMagFilter = 0x2800, TextureMinFilter = 0x2801, TextureWrapS = 0x2802, TextureWrapT = 0x2803 }

public enum InternalFormat { Rgba = 0x1908 }

public enum PixelFormat { Rgba = 0x1908 }

public enum PixelType { UnsignedByte = 0x1401 }
