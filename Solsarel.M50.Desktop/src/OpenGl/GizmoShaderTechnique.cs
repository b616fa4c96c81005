/*
 * Wraps a ShaderProgram for the axis gizmo. Initialize adds the vertex and fragment stages from
 * the given directory, links them and caches the five uniform locations; the setters then write
 * those uniforms by location. Enable should run before any setter, because SetUseUniformColor
 * calls GL directly and so writes to whichever program is current. Dispose releases the wrapped
 * program.
 */
using System.IO;
using System.Numerics;
using Silk.NET.OpenGLES;

namespace Solsarel.M50.Desktop.OpenGl;

/// <summary>
/// The axis gizmo's shader (gizmo.vert and gizmo.frag): position, normal and colour per vertex, or
/// one uniform colour when SetUseUniformColor(true).
/// </summary>
public class GizmoShaderTechnique : IShaderTechnique
{
	private readonly ShaderProgram _shaderProgram;
	private readonly GL _gl;
	/// <summary>
	/// Filled by Initialize; until then each is 0, so setters called earlier write to location 0.
	/// </summary>
	private int _modelLocation;
	private int _viewLocation;
	private int _projectionLocation;
	private int _useUniformColorLocation;
	private int _colorLocation;

	public GizmoShaderTechnique(GL gl, ShaderProgram shaderProgram)
	{
		_gl = gl;
		_shaderProgram = shaderProgram;
	}

	/// <summary>
	/// Both stages are added before Link, and locations are read only after it, because a program's
	/// uniform locations exist only once it is linked.
	/// </summary>
	public void Initialize(string shaderDirectory)
	{
		_shaderProgram.AddShader(ShaderType.VertexShader, Path.Combine(shaderDirectory, "gizmo.vert"));
		_shaderProgram.AddShader(ShaderType.FragmentShader, Path.Combine(shaderDirectory, "gizmo.frag"));
		_shaderProgram.Link();

		_modelLocation = _shaderProgram.GetUniformLocation("uModel");
		_viewLocation = _shaderProgram.GetUniformLocation("uView");
		_projectionLocation = _shaderProgram.GetUniformLocation("uProjection");
		_useUniformColorLocation = _shaderProgram.GetUniformLocation("uUseUniformColor");
		_colorLocation = _shaderProgram.GetUniformLocation("uColor");
	}

	public void Enable() => _shaderProgram.Enable();

	public void SetModel(Matrix4x4 model) => _shaderProgram.SetUniform(_modelLocation, model);

	public void SetView(Matrix4x4 view) => _shaderProgram.SetUniform(_viewLocation, view);

	public void SetProjection(Matrix4x4 projection) => _shaderProgram.SetUniform(_projectionLocation, projection);

	/// <summary>
	/// Bypasses ShaderProgram and goes straight to GL as an int 1 or 0, so it lands on the current
	/// program; call Enable first.
	/// </summary>
	public void SetUseUniformColor(bool useUniformColor) => _gl.Uniform1(_useUniformColorLocation, useUniformColor ? 1 : 0);

	public void SetColor(Vector3 color) => _shaderProgram.SetUniform(_colorLocation, color);

	public void Dispose()
	{
		_shaderProgram.Dispose();
	}
}
