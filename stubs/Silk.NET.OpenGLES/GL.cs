// STAND-IN for the Silk.NET.OpenGLES package (Silk.NET's OpenGL ES binding), which is not served.
// Only the members the OpenGl/ files of Solsarel.M50.Desktop call are here. Each hands on to the served
// Silk.NET.OpenGL binding: GetApi loads its entry points through the GetProcAddress delegate of the
// context Avalonia gives, and the GL ES 3 entry points used here have the same names and meaning there.
using System;
using System.Drawing;

namespace Silk.NET.OpenGLES;

public unsafe class GL
{
	private readonly Silk.NET.OpenGL.GL _gl;

	private GL(Silk.NET.OpenGL.GL gl)
	{
		_gl = gl;
	}

	public static GL GetApi(Func<string, nint> getProcAddress) => new(Silk.NET.OpenGL.GL.GetApi(getProcAddress));

	public GLEnum GetError() => (GLEnum)_gl.GetError();
	public void GetInteger(GetPName pname, out int data) => _gl.GetInteger((Silk.NET.OpenGL.GetPName)pname, out data);

	public void ClearColor(Color color) => _gl.ClearColor(color);
	public void Clear(ClearBufferMask mask) => _gl.Clear((Silk.NET.OpenGL.ClearBufferMask)mask);
	public void Viewport(int x, int y, uint width, uint height) => _gl.Viewport(x, y, width, height);
	public void Enable(EnableCap cap) => _gl.Enable((Silk.NET.OpenGL.EnableCap)cap);
	public void Disable(EnableCap cap) => _gl.Disable((Silk.NET.OpenGL.EnableCap)cap);
	public void DepthFunc(DepthFunction func) => _gl.DepthFunc((Silk.NET.OpenGL.DepthFunction)func);
	public void DepthFunc(GLEnum func) => _gl.DepthFunc((Silk.NET.OpenGL.GLEnum)func);
	public void BlendFunc(BlendingFactor sfactor, BlendingFactor dfactor) => _gl.BlendFunc((Silk.NET.OpenGL.BlendingFactor)sfactor, (Silk.NET.OpenGL.BlendingFactor)dfactor);
	public void DrawElements(PrimitiveType mode, uint count, DrawElementsType type, void* indices) => _gl.DrawElements((Silk.NET.OpenGL.PrimitiveType)mode, count, (Silk.NET.OpenGL.DrawElementsType)type, indices);

	public uint CreateProgram() => _gl.CreateProgram();
	public void DeleteProgram(uint program) => _gl.DeleteProgram(program);
	public void LinkProgram(uint program) => _gl.LinkProgram(program);
	public void UseProgram(uint program) => _gl.UseProgram(program);
	public void GetProgram(uint program, ProgramPropertyARB pname, out int @params) => _gl.GetProgram(program, (Silk.NET.OpenGL.ProgramPropertyARB)pname, out @params);
	public string GetProgramInfoLog(uint program) => _gl.GetProgramInfoLog(program);
	public uint CreateShader(ShaderType type) => _gl.CreateShader((Silk.NET.OpenGL.ShaderType)type);
	public void DeleteShader(uint shader) => _gl.DeleteShader(shader);
	public void ShaderSource(uint shader, string source) => _gl.ShaderSource(shader, source);
	public void CompileShader(uint shader) => _gl.CompileShader(shader);
	public void GetShader(uint shader, ShaderParameterName pname, out int @params) => _gl.GetShader(shader, (Silk.NET.OpenGL.ShaderParameterName)pname, out @params);
	public string GetShaderInfoLog(uint shader) => _gl.GetShaderInfoLog(shader);
	public void AttachShader(uint program, uint shader) => _gl.AttachShader(program, shader);

	public int GetUniformLocation(uint program, string name) => _gl.GetUniformLocation(program, name);
	public void Uniform1(int location, int v0) => _gl.Uniform1(location, v0);
	public void Uniform1(int location, float v0) => _gl.Uniform1(location, v0);
	public void Uniform2(int location, float v0, float v1) => _gl.Uniform2(location, v0, v1);
	public void Uniform3(int location, float v0, float v1, float v2) => _gl.Uniform3(location, v0, v1, v2);
	public void UniformMatrix4(int location, uint count, bool transpose, float* value) => _gl.UniformMatrix4(location, count, transpose, value);

	public uint GenBuffer() => _gl.GenBuffer();
	public void DeleteBuffer(uint buffer) => _gl.DeleteBuffer(buffer);
	public void BindBuffer(BufferTargetARB target, uint buffer) => _gl.BindBuffer((Silk.NET.OpenGL.BufferTargetARB)target, buffer);
	public void BufferData(BufferTargetARB target, nuint size, void* data, BufferUsageARB usage) => _gl.BufferData((Silk.NET.OpenGL.BufferTargetARB)target, size, data, (Silk.NET.OpenGL.BufferUsageARB)usage);

	public uint GenVertexArray() => _gl.GenVertexArray();
	public void DeleteVertexArray(uint array) => _gl.DeleteVertexArray(array);
	public void BindVertexArray(uint array) => _gl.BindVertexArray(array);
	public void VertexAttribPointer(uint index, int size, VertexAttribPointerType type, bool normalized, uint stride, void* pointer) => _gl.VertexAttribPointer(index, size, (Silk.NET.OpenGL.VertexAttribPointerType)type, normalized, stride, pointer);
	public void EnableVertexAttribArray(uint index) => _gl.EnableVertexAttribArray(index);

	public uint GenTexture() => _gl.GenTexture();
	public void DeleteTexture(uint texture) => _gl.DeleteTexture(texture);
	public void ActiveTexture(TextureUnit texture) => _gl.ActiveTexture((Silk.NET.OpenGL.TextureUnit)texture);
	public void BindTexture(TextureTarget target, uint texture) => _gl.BindTexture((Silk.NET.OpenGL.TextureTarget)target, texture);
	public void TexParameter(TextureTarget target, TextureParameterName pname, int param) => _gl.TexParameter((Silk.NET.OpenGL.TextureTarget)target, (Silk.NET.OpenGL.TextureParameterName)pname, param);
	public void TexImage2D(TextureTarget target, int level, InternalFormat internalformat, uint width, uint height, int border, PixelFormat format, PixelType type, void* pixels)
		=> _gl.TexImage2D((Silk.NET.OpenGL.TextureTarget)target, level, (Silk.NET.OpenGL.InternalFormat)internalformat, width, height, border, (Silk.NET.OpenGL.PixelFormat)format, (Silk.NET.OpenGL.PixelType)type, pixels);
}
