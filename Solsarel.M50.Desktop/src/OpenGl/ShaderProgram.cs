using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using Silk.NET.OpenGLES;

namespace Solsarel.M50.Desktop.OpenGl;

/// <summary>
/// Wraps a GL program handle; shader objects stay tracked until a successful link deletes them.
/// </summary>
public class ShaderProgram : IDisposable
{
	GL _gl;
	
	public uint ProgramHandle { get; protected set; }

	readonly List<uint> _shaderObjects = new(4);

	public ShaderProgram(GL gl, uint programHandle)
	{
		_gl = gl;
		this.ProgramHandle = programHandle;
	}

	/// <summary>
	/// Activates the program
	/// </summary>
	public void Enable()
	{
		_gl.UseProgram(this.ProgramHandle);
	}

	/// <summary>
	/// Links the program
	/// </summary>
	/// <returns>true if it linked successfully, otherwise false</returns>
	public bool Link()
	{
		// On a link failure this throws with the info log instead of returning false; false is
		// returned only for a pending GL error.
		_gl.LinkProgram(this.ProgramHandle);

		_gl.GetProgram(this.ProgramHandle, ProgramPropertyARB.LinkStatus, out int currentProgramStatus);
		if (currentProgramStatus != (int)(GLEnum.True))
		{
			string log = _gl.GetProgramInfoLog(this.ProgramHandle);
			throw new Exception("Error linking shader program: " + log);
		}

		// Delete our shader objects, they are no longer required
		foreach (uint shaderObject in _shaderObjects)
		{
			_gl.DeleteShader(shaderObject);
		}

		_shaderObjects.Clear();

		return _gl.GetError() == GLEnum.NoError;
	}

	/// <summary>
	/// Sets an integer on a uniform on the shader
	/// </summary>
	/// <param name="name">Name of the uniform to set</param>
	/// <param name="value">The value to write to the uniform</param>
	public unsafe void SetUniform(string name, int value)
	{
		int location = GetUniformLocation(name);
		_gl.Uniform1(location, (int) value);
	}

	/// <summary>
	/// Sets a float on a uniform on the shader
	/// </summary>
	/// <param name="name">Name of the uniform to set</param>
	/// <param name="value">The value to write to the uniform</param>
	public unsafe void SetUniform(string name, float value)
	{
		int location = GetUniformLocation(name);
		_gl.Uniform1(location, (float) value);
	}

	public int GetUniformLocation(string name)
	{
		int location = _gl.GetUniformLocation(this.ProgramHandle, name);
		// -1 also means the uniform was optimized away as unused, so dropping a uniform from GLSL
		// makes this throw.
		if (location == -1)
		{
			throw new Exception($"{name} uniform not found on shader.");
		}

		return location;
	}

	/// <summary>
	/// Clears the program
	/// </summary>
	public void Dispose()
	{
		foreach (uint shaderObject in _shaderObjects)
		{
			_gl.DeleteShader(shaderObject);
		}

		if (this.ProgramHandle != 0)
		{
			_gl.DeleteProgram(this.ProgramHandle);
			this.ProgramHandle = 0;
		}
	}

	/// <summary>
	/// Adds a shader from a file into the program
	/// </summary>
	/// <param name="type">The enum of the shader in question</param>
	/// <param name="path">The path of the file holding the GLSL shader code</param>
	public void AddShader(ShaderType type, string path)
	{
		string source = File.ReadAllText(path);
		
		// The shader is tracked before its status is checked, so Dispose deletes it even if
		// compilation throws.
		uint shader = _gl.CreateShader(type);
		_gl.ShaderSource(shader, source);
		_gl.CompileShader(shader);

		_shaderObjects.Add(shader);

		_gl.GetShader(shader, ShaderParameterName.CompileStatus, out int shaderCompiled);
		if (shaderCompiled != (int)(GLEnum.True))
		{
			string log = _gl.GetShaderInfoLog(shader);
			// A failed compile with an empty log does not throw; the error shows up only when the
			// program links.
			if (!string.IsNullOrWhiteSpace(log))
			{
				throw new Exception($"Error compiling shader of type {type}: {log}");
			}
		}

		_gl.AttachShader(this.ProgramHandle, shader);
	}

	/// <summary>
	/// Creates a shader program from the provided GL API
	/// </summary>
	/// <param name="gl">The GL API to use</param>
	/// <returns>A newly created shader program</returns>
	public static ShaderProgram? CreateShaderProgram(GL gl)
	{
		uint programHandle = gl.CreateProgram();
		if (programHandle == 0)
		{
			return null;
		}

		return new ShaderProgram(gl, programHandle);
	}
	
	public void SetUniform(int location, float value)
	{
		_gl.Uniform1(location, value);
	}

	public void SetUniform(int location, Vector3 value)
	{
		_gl.Uniform3(location, value.X, value.Y, value.Z);
	}
	
	public unsafe void SetUniform(int location, Matrix4x4 matrix)
	{
		// Matrix4x4 is passed without transpose; its row-major memory matches the column-major
		// layout GLSL expects for the row-vector convention.
		_gl.UniformMatrix4(location, 1, false, (float*)&matrix);
	}
}
