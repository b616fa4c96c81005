using System;
using System.Diagnostics;
using System.Numerics;
using Avalonia;
using Avalonia.Media;
using Avalonia.OpenGL;
using Avalonia.OpenGL.Controls;
using Avalonia.Threading;
using SkiaSharp;
using Silk.NET.Core.Native;
using Silk.NET.OpenGLES;
using Solsarel.M50.Desktop;
using Solsarel.M50.Desktop.Tech;

namespace Solsarel.M50.Desktop.OpenGl;

/// <summary>
/// Renders the part view: an orthographic camera on a fixed pose, the axis gizmo, and orange sphere
/// markers at the tube's control points.
/// </summary>
public class PartGlView : OpenGlControlBase
{
	private float _sphereRadius = 0.05f;
	
	private readonly Camera _camera = new();
	private GL Gl;
	
	private float _cameraElevationAngle = 0.5235988f;
	private float _cameraOrbitSpeed   = 0.5f;        // rad/s
	private float _cameraAzimuth;                   // radians (internal state)
	private float _cameraDistance = 10.0f;

	private GlGizmo _gizmo;           // gizmo renderer
	private FontAtlas _fontAtlas;     // text rendering helper
	private Stopwatch _frameTimer = Stopwatch.StartNew();

	private SphereShaderTechnique _sphereTechnique;
	private BufferObject<float> _sphereVbo;
	private BufferObject<uint> _sphereEbo;
	private VertexArrayObject<float, uint> _sphereVao;
	private uint _sphereIndexCount;

	/// <summary>
	/// Runs on the render thread once a GL context exists; every GL object must be created here or
	/// later, never in the constructor.
	/// </summary>
	protected override void OnOpenGlInit(GlInterface gl)
	{
		base.OnOpenGlInit(gl);
		Gl = GL.GetApi(gl.GetProcAddress);
		Gl.ClearColor(System.Drawing.Color.WhiteSmoke);
		Gl.Enable(EnableCap.DepthTest);
		Gl.Disable(EnableCap.CullFace);
		
		var vm = DataContext as PartGlVm;
		
		// The view model must be bound before the GL context is created, because it supplies the
		// shader directory paths.
		if (vm == null)
		{
			throw new Exception("GL VM is not assigned");
		}

		var shaderDir = vm.OpenGlShaderDirectoryPath;

		// GLES contexts need the GLES shader variants; a desktop GL context keeps the default
		// directory.
		if (gl.ContextInfo.Version.Type == GlProfileType.OpenGLES)
		{
			shaderDir = vm.OpenGlEsShaderDirectoryPath;
		}
		
		
		_gizmo = new GlGizmo(Gl);
		_gizmo.Initialize(shaderDir);


		// Create font atlas and upload black text
		_fontAtlas = new FontAtlas(Gl, SkiaSharp.SKColors.Black);
		
		
		// The gizmo must be initialized before it receives the font atlas, since both use the same
		// shader directory.
		_gizmo.SetFontAtlas(_fontAtlas, shaderDir);
		_gizmo.ShowFontAtlasDebug = false;

		InitializeSphere(shaderDir);
	}

	/// <summary>
	/// Builds the marker sphere's shader and buffers; it needs a current GL context and a shader
	/// directory holding sphere.vert and sphere.frag.
	/// </summary>
	private void InitializeSphere(string shaderDirectory)
	{
		// Create a very small phong-like shader program for visualization
		_sphereTechnique = new SphereShaderTechnique(Gl, ShaderProgram.CreateShaderProgram(Gl) ?? throw new ArgumentNullException("Unable to create shader program"));
		_sphereTechnique.Initialize(shaderDirectory);

		// Generate sphere geometry (position+normal). sliceCount doesn't have to be large for small visual markers
		(VertexPn[] vertices, uint[] indices) = GeometryGenerator.GenerateUvSphere(radius: _sphereRadius, sliceCount: 16, stackCount: 16);
		// Kept for DrawElements, which needs the index count and not the vertex count.
		_sphereIndexCount = (uint)indices.Length;

		// Flatten vertices (position, normal) into floats for VBO. Using pos(3) + normal(3)
		float[] verticesFlat = new float[vertices.Length * 6];
		// Interleaves each vertex as six floats, position then normal, to match the attribute
		// pointers below.
		for (int i = 0; i < vertices.Length; i++)
		{
			verticesFlat[i * 6 + 0] = vertices[i].Position.X;
			verticesFlat[i * 6 + 1] = vertices[i].Position.Y;
			verticesFlat[i * 6 + 2] = vertices[i].Position.Z;
			verticesFlat[i * 6 + 3] = vertices[i].Normal.X;
			verticesFlat[i * 6 + 4] = vertices[i].Normal.Y;
			verticesFlat[i * 6 + 5] = vertices[i].Normal.Z;
		}

		// Create vertex buffer object
		_sphereVbo = new BufferObject<float>(Gl, (Span<float>) verticesFlat, BufferTargetARB.ArrayBuffer);

		// Create index buffer object for element indices
		_sphereEbo = new BufferObject<uint>(Gl, (Span<uint>) indices, BufferTargetARB.ElementArrayBuffer);

		// Create the vertex array object and describe the layout: position (vec3) @ attribute 0, normal (vec3) @ attribute 1
		_sphereVao = new VertexArrayObject<float, uint>(Gl, _sphereVbo, _sphereEbo);
		
		// where to start reading the buffer data
		// 3 = # of components in pointer (vec3 axis dimensions)
		// pointerValueType
		// 6 = vertex size (position.x, position.y, position.z, normal.x, normal.y, normal.z)
		// last parameter is the offset (offsetted by the component index)
		// position attribute pointer (vec3): offset 0 in the 24-byte (6 floats) vertex
		_sphereVao.VertexAttributePointer(0, 3, VertexAttribPointerType.Float, 6, 0);
		// normal attribute pointer: offset = 3 floats (12 bytes)
		_sphereVao.VertexAttributePointer(1, 3, VertexAttribPointerType.Float, 6, 3);
	}

	/// <summary>
	/// Releases GL objects while the context is still current; every field may be null if init
	/// failed partway, hence the null checks.
	/// </summary>
	protected override void OnOpenGlDeinit(GlInterface gl)
	{
		_gizmo?.Dispose();
		_fontAtlas?.Dispose();
		_sphereVao?.Dispose();
		_sphereVbo?.Dispose();
		_sphereEbo?.Dispose();
		_sphereTechnique?.Dispose();
		base.OnOpenGlDeinit(gl);
	}

	/// <summary>
	/// Called once per frame; the elapsed time since the previous frame advances the orbit azimuth.
	/// </summary>
	protected override unsafe void OnOpenGlRender(GlInterface gl, int fb)
	{
		double elapsedSeconds = _frameTimer.Elapsed.TotalSeconds;
		_frameTimer.Restart();
		
		_cameraAzimuth += _cameraOrbitSpeed * (float)elapsedSeconds;

		float orthoHalfHeight = 3.0f;
		float fovY = Math.Clamp(_camera.FieldOfView, 0.01f, MathF.PI - 0.01f);
		float aspectRatio = 1.6f;
		
		// With a half height of 3, an aspect of 1.6 and a 60° field of view, distance = 3 * 1.6 /
		// tan(30°) ≈ 8.3; the result is never below 0.1.
		float distance = MathF.Max(0.1f, orthoHalfHeight * aspectRatio / MathF.Tan(fovY * 0.5f));

		float elevation = 0.6108653f;
		float azimuth = Single.DegreesToRadians(45);

		Vector3 dir = new Vector3(
			MathF.Cos(elevation) * MathF.Cos(azimuth),
			MathF.Sin(elevation),
			MathF.Cos(elevation) * MathF.Sin(azimuth));
		
		var pos = Vector3.Zero;

		// Fixed pose looking from (5,5,5) at the origin with Z up, so the view does not follow the
		// orbit azimuth.
		_camera.SetPose(new Vector3(5, 5, 5), pos, Vector3.UnitZ);

		// Rounding and clamping to at least 1 keeps the aspect division and the viewport valid
		// when the control has zero size.
		uint w = (uint)Math.Max(1, (int)Math.Round(Bounds.Width));
		uint h = (uint)Math.Max(1, (int)Math.Round(Bounds.Height));
		
		_camera.SetOrthographic((float)w / (float)h, orthoHalfHeight, 0.1f, 50);

		Gl.Viewport(0, 0, w, h);
		Gl.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
		
		_gizmo?.Render(_camera);
		RenderControlPointSpheres(Matrix4x4.Identity);
		
		// Ask the UI thread to request the next frame
		Dispatcher.UIThread.Post(RequestNextFrameRendering, DispatcherPriority.Background);
	}
	
	/// <summary>
	/// Draws one sphere for each control point, using the current camera and the given world
	/// transform.
	/// </summary>
	private unsafe void RenderControlPointSpheres(Matrix4x4 world)
	{
		if (_sphereTechnique == null || _sphereVao == null) return;
		if (DataContext is not PartGlVm vm) return;

		var controlPoints = vm.ControlPoints;
		// Returning early on an empty list skips binding the VAO and the shader altogether.
		if (controlPoints.Count == 0) return;

		// Bind buffers and shader
		_sphereVao.Bind();
		_sphereTechnique.Enable();
		_sphereTechnique.SetColor(new Vector3(1f, 0.5f, 0f));

		// compute viewport aspect to preserve spheres
		var scale = 1.0;
		var visualRoot = VisualRoot;
		if (visualRoot is not null)
			scale = visualRoot.RenderScaling;

		// Pixel size is logical bounds times render scaling; for example 800 x 500 at 1.5 gives
		// 1200 x 750.
		var widthPx = Math.Max(1, (int)Math.Round(Bounds.Width * scale));
		var heightPx = Math.Max(1, (int)Math.Round(Bounds.Height * scale));
		var aspect = (float)widthPx / MathF.Max(1e-6f, (float)heightPx);

		var view = _camera.ViewMatrix;
		var proj = _camera.ProjectionMatrix;

		foreach (var tcp in controlPoints)
		{
			// Build world transform for this control point
			var pos = GeometryGenerator.ToVector3(tcp.Position);
			var translation = Matrix4x4.CreateTranslation(pos);
			// System.Numerics uses row vectors, so translation * world translates first and then
			// applies the part transform.
			var tubeWorld = translation * world;
			_sphereTechnique.SetWorld(tubeWorld);

			// Compute MVP on CPU and pass to shader (row vectors: world, then view, then projection)
			var mvp = tubeWorld * view * proj;
			_sphereTechnique.SetMvp(mvp);

			Gl.DrawElements(PrimitiveType.Triangles, _sphereIndexCount, DrawElementsType.UnsignedInt, null);
		}
	}
}
