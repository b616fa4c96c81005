/*
 * Wraps a shader program for the control-point spheres. Initialize compiles and links the vertex
 * and fragment shaders, then looks up the mvp, world and color uniform locations that the setters
 * use. Initialize must run before any setter. Enable must come before setting uniforms, because GL
 * applies them to the program currently in use.
 */
using System.IO;
using System.Numerics;
using Silk.NET.OpenGLES;

namespace Solsarel.M50.Desktop.OpenGl
{
	/// <summary>
	/// Lightweight shader technique for rendering spheres for control points.
	/// Loads two small shaders, sphere.vert and sphere.frag, from the given shader directory.
	/// </summary>
	public class SphereShaderTechnique : IShaderTechnique
	{
		private readonly ShaderProgram _shaderProgram;
		private readonly GL           _gl;
		/// <summary>
		/// The uniform locations stay 0 until Initialize runs. GetUniformLocation throws if a name
		/// is missing, so a shader without one of these uniforms fails initialization.
		/// </summary>
		private int                    _mvpLocation;
		private int                    _worldLocation;
		private int                    _colorLocation;

		public SphereShaderTechnique(GL gl, ShaderProgram shaderProgram)
		{
			_gl = gl;
			_shaderProgram = shaderProgram;
		}

		public void Initialize(string shaderDirectory)
		{
			var vertPath = Path.Combine(shaderDirectory, "sphere.vert");
			var fragPath = Path.Combine(shaderDirectory, "sphere.frag");


			_shaderProgram.AddShader(ShaderType.VertexShader, vertPath);
			_shaderProgram.AddShader(ShaderType.FragmentShader, fragPath);
			// Link throws with the GL log on failure and deletes the compiled shader objects on
			// success; its return value is ignored here.
			_shaderProgram.Link();

			_mvpLocation = _shaderProgram.GetUniformLocation("mvp");
			_worldLocation = _shaderProgram.GetUniformLocation("world");
			_colorLocation = _shaderProgram.GetUniformLocation("color");
		}

		public void Enable() => _shaderProgram.Enable();

		public void SetMvp(Matrix4x4 mvp) => _shaderProgram.SetUniform(_mvpLocation, mvp);

		public void SetWorld(Matrix4x4 world) => _shaderProgram.SetUniform(_worldLocation, world);

		public void SetColor(Vector3 color)
		{
			// Calls GL directly instead of going through the program, which relies on the program
			// having been bound by Enable.
			_gl.Uniform3(_colorLocation, color.X, color.Y, color.Z);
		}

		public void Dispose()
		{
			// Deletes the GL program, so the technique cannot be used again afterwards.
			_shaderProgram.Dispose();
		}
	}
}
