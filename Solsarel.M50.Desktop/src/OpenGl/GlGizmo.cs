using System.Numerics;
using Silk.NET.OpenGLES;

namespace Solsarel.M50.Desktop.OpenGl;

/// <summary>
/// Renders a 3D axis gizmo (colored X, Y and Z axes with caps and letter labels) using OpenGL.
/// </summary>
public class GlGizmo : IDisposable
{
  /// <summary>
  /// Specifies whether to display the font atlas for debugging purposes.
  /// </summary>
  public bool ShowFontAtlasDebug { get; set; } = true;

  /// <summary>
  /// Determines the display size of the font atlas for debugging purposes.
  /// If set to a non-positive value, defaults to the value of <see cref="AxisLength"/>.
  /// </summary>
  public float FontAtlasDebugSize { get; set; } = 1.0f;
  /// <summary>
  /// The length of the gizmo's axis lines.
  /// </summary>
  public float AxisLength { get; set; } = 1.0f;

  /// <summary>
  /// Diameter of the cylindrical part of the gizmo axis in world units.
  /// </summary>
  public float CylinderDiameter { get; set; } = 0.05f;

  /// <summary>
  /// Number of subdivisions used for axis components (cylinder, cone, etc.).
  /// </summary>
  public int Segments { get; set; } = 32;

  /// <summary>
  /// Optional color override for the positive X cap (RGB 0..1). If null, a brightened default is used.
  /// </summary>
  public Vector3? XPositiveCapColor { get; set; }

  /// <summary>
  /// Optional color override for the positive Y cap (RGB 0..1). If null, a brightened default is used.
  /// </summary>
  public Vector3? YPositiveCapColor { get; set; }

  /// <summary>
  /// Optional color override for the positive Z cap (RGB 0..1). If null, a brightened default is used.
  /// </summary>
  public Vector3? ZPositiveCapColor { get; set; }

  /// <summary>
  /// Every OpenGL call in this type must run on the thread where this context is current, including
  /// Dispose.
  /// </summary>
  private readonly GL _gl;
  private GizmoShaderTechnique _technique;
  private LabelShaderTechnique _labelTechnique;

  private BufferObject<float> _labelVbo;
  private BufferObject<uint> _labelEbo;
  private VertexArrayObject<float, uint> _labelVao;
  private FontAtlas _fontAtlas;
  private Dictionary<char, (Vector2 UvMin, Vector2 UvMax)> _characterUVs;

  // Debug atlas quad (XZ plane, unlit)
  private BufferObject<float> _debugAtlasVbo;
  private BufferObject<uint> _debugAtlasEbo;
  private VertexArrayObject<float, uint> _debugAtlasVao;

  private BufferObject<uint> _xEbo;
  private BufferObject<float> _xVbo;
  private VertexArrayObject<float, uint> _xVao;

  private BufferObject<uint> _yEbo;
  private BufferObject<float> _yVbo;
  private VertexArrayObject<float, uint> _yVao;

  private BufferObject<uint> _zEbo;
  private BufferObject<float> _zVbo;
  private VertexArrayObject<float, uint> _zVao;

  private uint _axisIndexCount;
  private uint _sideIndexCount;
  private uint _capIndexCount;
  /// <summary>
  /// Byte offset into the element buffer where the top cap indices start, used as the DrawElements
  /// pointer argument.
  /// </summary>
  private nuint _topCapIndexOffsetBytes;

  /// <summary>
  /// Creates a new GlGizmo instance using the provided OpenGL context.
  /// </summary>
  /// <param name="gl">The OpenGL context used for rendering gizmo elements.</param>
  public GlGizmo(GL gl)
  {
    _gl = gl;
  }

  /// <summary>
  /// Initializes the OpenGL shader technique, creates transformation matrices for gizmo axes,
  /// and sets up buffers and vertex attributes for rendering the axes.
  /// </summary>
  /// <param name="shaderDirectory">The directory containing the shader files.</param>
  public void Initialize(string shaderDirectory)
  {
    // The shader program is created before anything else so a failure throws before any buffers
    // exist.
    _technique = new GizmoShaderTechnique(_gl, ShaderProgram.CreateShaderProgram(_gl) ?? throw new ArgumentNullException("Unable to create shader program"));
    _technique.Initialize(shaderDirectory);

    // Geometry parameters (bigger ratios for clearer gizmo)
    var radius = (CylinderDiameter * 0.5f) / MathF.Max(1e-6f, AxisLength);
    float coneHeightRatio = 0.20f;          // slightly taller cap
    // This value is passed through, but the generated geometry does not use it.
    float coneRadiusRatio = radius * 1.5f;  // cap bigger than cylinder
    var (verts, inds) = GenerateGizmoAxis(AxisLength, radius, coneHeightRatio, coneRadiusRatio, this.Segments);

    // Compute per-part index ranges for drawing
    _axisIndexCount = (uint)inds.Length;
    // These counts assume GeometryGenerator.GenerateCylinder emits indices as sides (2 triangles
    // per segment), then one cap, then the other cap. If that layout changes, the cap draws in
    // Render will read the wrong range. With 32 segments the counts are 192 side indices and 96
    // indices per cap.
    _sideIndexCount = (uint)(Segments * 6); // 2 * Segments * 3
    _capIndexCount = (uint)(Segments * 3);  // Segments * 3
    // The top cap starts after the sides and the first cap. With 32 segments that is (192 + 96) *
    // 4 = 1152 bytes.
    _topCapIndexOffsetBytes = (nuint)((_sideIndexCount + _capIndexCount) * sizeof(uint));

    // Compute per-vertex rotation for each axis so lighting and colors are correct
    var rotX = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, -MathF.PI / 2f);  // rotation for X axis
    var rotY = Quaternion.Identity;                                           // keep Y
    var rotZ = Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathF.PI / 2f); // rotation for Z axis

    // Normals are rotated with the same quaternion as positions. This is valid only because the
    // transform is a pure rotation; adding a scale would need the inverse-transpose.
    var vfX = TransformVertices(verts, rotX);
    var vfY = TransformVertices(verts, rotY);
    var vfZ = TransformVertices(verts, rotZ);

    var xverts = PackVerticesWithColor(vfX, new Vector3(1.0f, 0f, 0f));
    var yverts = PackVerticesWithColor(vfY, new Vector3(0f, 1.0f, 0f));
    var zverts = PackVerticesWithColor(vfZ, new Vector3(0f, 0f, 1.0f));

    // X axis buffers
    _xVbo = new BufferObject<float>(_gl, xverts, BufferTargetARB.ArrayBuffer);
    // Each VAO gets its own copy of the shared index array. This lets each axis be disposed on its
    // own.
    _xEbo = new BufferObject<uint>(_gl, inds, BufferTargetARB.ElementArrayBuffer);
    _xVao = new VertexArrayObject<float, uint>(_gl, _xVbo, _xEbo);
    // The stride and offsets are given in floats, not bytes: 9 floats per vertex, with position at
    // 0, normal at 3 and color at 6. This matches PackVerticesWithColor.
    _xVao.VertexAttributePointer(0, 3, VertexAttribPointerType.Float, (uint)(3 * 3), 0);
    _xVao.VertexAttributePointer(1, 3, VertexAttribPointerType.Float, (uint)(3 * 3), 3);
    _xVao.VertexAttributePointer(2, 3, VertexAttribPointerType.Float, (uint)(3 * 3), 6);

    // Y axis buffers
    _yVbo = new BufferObject<float>(_gl, yverts, BufferTargetARB.ArrayBuffer);
    _yEbo = new BufferObject<uint>(_gl, inds, BufferTargetARB.ElementArrayBuffer);
    _yVao = new VertexArrayObject<float, uint>(_gl, _yVbo, _yEbo);
    _yVao.VertexAttributePointer(0, 3, VertexAttribPointerType.Float, (uint)(3 * 3), 0);
    _yVao.VertexAttributePointer(1, 3, VertexAttribPointerType.Float, (uint)(3 * 3), 3);
    _yVao.VertexAttributePointer(2, 3, VertexAttribPointerType.Float, (uint)(3 * 3), 6);

    // Z axis buffers
    _zVbo = new BufferObject<float>(_gl, zverts, BufferTargetARB.ArrayBuffer);
    _zEbo = new BufferObject<uint>(_gl, inds, BufferTargetARB.ElementArrayBuffer);
    _zVao = new VertexArrayObject<float, uint>(_gl, _zVbo, _zEbo);
    _zVao.VertexAttributePointer(0, 3, VertexAttribPointerType.Float, (uint)(3 * 3), 0);
    _zVao.VertexAttributePointer(1, 3, VertexAttribPointerType.Float, (uint)(3 * 3), 3);
    _zVao.VertexAttributePointer(2, 3, VertexAttribPointerType.Float, (uint)(3 * 3), 6);

    // The VAO is unbound before the element buffer. Unbinding the element buffer while a VAO is
    // bound would detach it from that VAO.
    _gl.BindVertexArray(0);
    _gl.BindBuffer(BufferTargetARB.ArrayBuffer, 0);
    _gl.BindBuffer(BufferTargetARB.ElementArrayBuffer, 0);
    GlErrorException.ThrowIfError(_gl);
  }

  /// <summary>
  /// Transforms the positions and normals of an array of vertices by applying a given rotation quaternion.
  /// </summary>
  /// <param name="vertices">The array of vertices with positions and normals to transform.</param>
  /// <param name="rotation">The quaternion rotation to apply to each vertex's position and normal.</param>
  /// <returns>
  /// A new array of vertices with transformed positions and normals.
  /// </returns>
  private static VertexPn[] TransformVertices(VertexPn[] vertices, Quaternion rotation)
  {
    var result = new VertexPn[vertices.Length];
    for (int i = 0; i < vertices.Length; i++)
    {
      var p = Vector3.Transform(vertices[i].Position, rotation);
      var n = Vector3.Transform(vertices[i].Normal, rotation);
      result[i] = new VertexPn(p, n);
    }
    return result;
  }

  /// <summary>
  /// Packs an array of vertices, each with position and normal components,
  /// along with an additional color attribute into a flattened float array.
  /// </summary>
  /// <param name="vertices">The source array of vertices containing position and normal vectors.</param>
  /// <param name="color">The color to apply to each vertex, represented as a 3D vector (RGB).</param>
  /// <returns>
  /// A float array where each vertex is flattened into 9 consecutive elements: position (X, Y, Z),
  /// normal (X, Y, Z), and color (R, G, B).
  /// </returns>
  private static float[] PackVerticesWithColor(VertexPn[] vertices, Vector3 color)
  {
    // The output holds 9 floats per vertex, in the same order as the attribute pointers set up in
    // Initialize.
    var result = new float[vertices.Length * 9];
    for (int i = 0; i < vertices.Length; i++)
    {
      int baseIdx = i * 9;
      result[baseIdx] = vertices[i].Position.X;
      result[baseIdx + 1] = vertices[i].Position.Y;
      result[baseIdx + 2] = vertices[i].Position.Z;
      result[baseIdx + 3] = vertices[i].Normal.X;
      result[baseIdx + 4] = vertices[i].Normal.Y;
      result[baseIdx + 5] = vertices[i].Normal.Z;
      result[baseIdx + 6] = color.X;
      result[baseIdx + 7] = color.Y;
      result[baseIdx + 8] = color.Z;
    }
    return result;
  }

  /// <summary>
  /// Assigns the specified font atlas to the gizmo and optionally initializes the label shader technique if not already set up.
  /// </summary>
  /// <param name="atlas">The font atlas to be assigned.</param>
  /// <param name="shaderDirectory">The directory containing the shader files (used for label shader initialization if necessary).</param>
  public void SetFontAtlas(FontAtlas atlas, string shaderDirectory)
  {
    // Unbind any VAO/buffers before changing atlas state to avoid stale attribute bindings
    _gl.BindVertexArray(0);
    // These unbinds come after the VAO unbind on purpose. Done with a VAO still bound, they would
    // clear its element buffer binding.
    _gl.BindBuffer(BufferTargetARB.ArrayBuffer, 0);
    _gl.BindBuffer(BufferTargetARB.ElementArrayBuffer, 0);
    GlErrorException.ThrowIfError(_gl);

    _fontAtlas = atlas;
    // The UV map is copied, so later changes to atlas.CharacterUVs are not seen until SetFontAtlas
    // is called again.
    _characterUVs = new Dictionary<char, (Vector2, Vector2)>(atlas.CharacterUVs);

    // Ensure label shader is initialized before trying rendering later
    if (_labelTechnique == null)
    {
      _labelTechnique = new LabelShaderTechnique(_gl, ShaderProgram.CreateShaderProgram(_gl) ?? throw new ArgumentNullException("Unable to create shader program"));
      _labelTechnique.Initialize(shaderDirectory);

      // Create a simple quad geometry for label rendering (2 triangles)
      var (labelVerts, labelInds) = GeometryGenerator.GenerateLabelQuad(1.0f);
      _labelVbo = new BufferObject<float>(_gl, labelVerts, BufferTargetARB.ArrayBuffer);
      _labelEbo = new BufferObject<uint>(_gl, labelInds, BufferTargetARB.ElementArrayBuffer);
      _labelVao = new VertexArrayObject<float, uint>(_gl, _labelVbo, _labelEbo);

      // Configure VAO attributes: aPosition (3 floats) + aUV (2 floats) = 5 floats stride
      _labelVao.VertexAttributePointer(0, 3, VertexAttribPointerType.Float, 5, 0);
      _labelVao.VertexAttributePointer(1, 2, VertexAttribPointerType.Float, 5, 3);

      // Create a debug atlas quad to visualize the whole atlas
      {
        // The debug quad is a unit square on the XZ plane (y = 0), spanning -0.5 to 0.5. Render
        // scales it by atlasScale.
        var size = 0.5f;
        var dbg = new float[]
        {
          // pos.x, pos.y, pos.z, u, v
          -size, 0.0f, -size, 0.0f, 0.0f,
           size, 0.0f, -size, 1.0f, 0.0f,
           size, 0.0f,  size, 1.0f, 1.0f,
          -size, 0.0f,  size, 0.0f, 1.0f
        };
        var dbgInds = new uint[] { 0, 1, 2, 2, 3, 0 };

        _debugAtlasVbo = new BufferObject<float>(_gl, dbg, BufferTargetARB.ArrayBuffer);
        _debugAtlasEbo = new BufferObject<uint>(_gl, dbgInds, BufferTargetARB.ElementArrayBuffer);
        _debugAtlasVao = new VertexArrayObject<float, uint>(_gl, _debugAtlasVbo, _debugAtlasEbo);
        _debugAtlasVao.VertexAttributePointer(0, 3, VertexAttribPointerType.Float, 5, 0);
        _debugAtlasVao.VertexAttributePointer(1, 2, VertexAttribPointerType.Float, 5, 3);
      }

      _gl.BindVertexArray(0);
      _gl.BindBuffer(BufferTargetARB.ArrayBuffer, 0);
      _gl.BindBuffer(BufferTargetARB.ElementArrayBuffer, 0);
      GlErrorException.ThrowIfError(_gl);
    }
  }

  /// <summary>
  /// Renders the 3D gizmo including axis components, axis labels, and optional font atlas debug visualization using the provided camera context.
  /// </summary>
  /// <param name="camera">The camera object that provides the view and projection matrices used for rendering.</param>
  public unsafe void Render(Camera camera)
  {
    Vector3 Brighten(Vector3 baseColor)
    {
      // Each channel is scaled by 1.35, offset by 0.1 and clamped to 1. Pure blue (0,0,1) becomes
      // (0.1,0.1,1).
      var mc = baseColor * 1.35f + new Vector3(0.10f);
      return new Vector3(
        MathF.Min(1.0f, mc.X),
        MathF.Min(1.0f, mc.Y),
        MathF.Min(1.0f, mc.Z));
    }

    // Render draws nothing until Initialize has run. Labels additionally require SetFontAtlas.
    if (_technique == null || _xVao == null || _yVao == null || _zVao == null) return;

    _technique.Enable();

    // Model maybe identity; gizmo stays in its created frame
    var model = Matrix4x4.Identity;
    var view = camera.ViewMatrix;
    var projection = camera.ProjectionMatrix;

    // Set common uniforms
    _technique.SetModel(model);
    _technique.SetView(view);
    // This call reads the camera's projection property again, while the label pass uses the cached
    // local copy.
    _technique.SetProjection(camera.ProjectionMatrix);

    // Draw axis components first (unlit)
    _technique.SetUseUniformColor(false);
    // Ensure clean GL state
    GlErrorException.ThrowIfError(_gl);

    // Draw side + base in one draw
    _zVao.Bind();
    // This draws the whole index range, which already includes both caps. The uniform-color pass
    // below draws the top cap a second time over the same depth values.
    _gl.DrawElements(PrimitiveType.Triangles, _axisIndexCount, DrawElementsType.UnsignedInt, (void*)0);

    _xVao.Bind();
    _gl.DrawElements(PrimitiveType.Triangles, _axisIndexCount, DrawElementsType.UnsignedInt, (void*)0);

    _yVao.Bind();
    _gl.DrawElements(PrimitiveType.Triangles, _axisIndexCount, DrawElementsType.UnsignedInt, (void*)0);

    // Now draw top caps with uniform color and depth function LessEqual to avoid z-fighting and to be drawn on top
    _technique.SetUseUniformColor(true);

    // Preserve current depth function so we can restore it
    GLEnum prevDepthFunc = GLEnum.Less;
    // The caller's depth function is saved and restored, so the gizmo does not change the state
    // that later scene draws rely on.
    int iPrevDepthFunc;
    _gl.GetInteger(GetPName.DepthFunc, out iPrevDepthFunc);
    prevDepthFunc = (GLEnum)iPrevDepthFunc;

    // The caps are redrawn at exactly the same depth, so the default Less test would reject them.
    // Lequal lets the uniform color overwrite the fragments.
    _gl.DepthFunc(DepthFunction.Lequal);

    // Z cap
    _zVao.Bind();
    _technique.SetColor(ZPositiveCapColor ?? Brighten(new System.Numerics.Vector3(0, 0, 1)));
    _gl.DrawElements(PrimitiveType.Triangles, _capIndexCount, DrawElementsType.UnsignedInt, (void*)_topCapIndexOffsetBytes);

    // X cap
    _xVao.Bind();
    _technique.SetColor(XPositiveCapColor ?? Brighten(new System.Numerics.Vector3(1, 0, 0)));
    _gl.DrawElements(PrimitiveType.Triangles, _capIndexCount, DrawElementsType.UnsignedInt, (void*)_topCapIndexOffsetBytes);

    // Y cap
    _yVao.Bind();
    _technique.SetColor(YPositiveCapColor ?? Brighten(new System.Numerics.Vector3(0, 1, 0)));
    _gl.DrawElements(PrimitiveType.Triangles, _capIndexCount, DrawElementsType.UnsignedInt, (void*)_topCapIndexOffsetBytes);

    // Restore state
    _technique.SetUseUniformColor(false);
    _gl.DepthFunc(prevDepthFunc);

    // Render axis labels from the font atlas just beyond the end of each axis
    if (_labelTechnique != null && _labelVao != null && _characterUVs != null && _fontAtlas != null)
    {
      // The label VAO is bound once for all three letters and left bound. The debug quad binds its
      // own VAO afterwards.
      _labelVao.Bind();
      _labelTechnique.Enable();

      // Ensure texture unit 0 is active and bound to the atlas
      _gl.ActiveTexture(TextureUnit.Texture0);
      _gl.BindTexture(TextureTarget.Texture2D, _fontAtlas.TextureId);
      _labelTechnique.SetTexture(0);

      // Set blend mode for text transparency
      _gl.Enable(EnableCap.Blend);
      _gl.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);

      var offset = AxisLength;
      // The label gap is 10% of the axis length, with a minimum of 0.002. For a length of 1.0 the
      // labels sit at 1.1.
      var labelOffset = MathF.Max(0.002f, 0.1f * offset);
      var positions = new[] {
        new Vector3(offset + labelOffset, 0f, 0f),
        new Vector3(0f, offset + labelOffset, 0f),
        new Vector3(0f, 0f, offset + labelOffset)
      };
      var chars = new[] { 'X', 'Y', 'Z' };

      // Compute a uniform scale for all letters so their height == labelScale,
      // letters keep aspect ratio and line up vertically.
      float labelScale = MathF.Max(0.001f, 0.12f * offset);

      // Extract camera right (X) and up (Y) vectors from view matrix columns.
      // For row-major Matrix4x4 used with row-vectors: world column i == Vector3(M1i, M2i, M3i).
      Vector3 rightWorld = new Vector3(view.M11, view.M21, view.M31);
      Vector3 upWorld = new Vector3(view.M12, view.M22, view.M32);

      // Extract camera forward (Z) which in view matrix maps to column 2: M13,M23,M33
      Vector3 forwardWorld = new Vector3(view.M13, view.M23, view.M33);

      // Rotation matrix whose columns are the camera's right, up and forward in world space.
      // Column-major style matrix: [ right.x up.x forward.x 0; right.y ... ; right.z ... ]
      var cameraRotation = new Matrix4x4(
        rightWorld.X, rightWorld.Y, rightWorld.Z, 0f,
        upWorld.X, upWorld.Y, upWorld.Z, 0f,
        forwardWorld.X, forwardWorld.Y, forwardWorld.Z, 0f,
        0f, 0f, 0f, 1f
      );

      // Each letter quad is oriented with the camera rotation and placed beyond its axis end.
      for (int i = 0; i < 3; i++)
      {
        // Determine principal axis
        Vector3 mainAxis = i == 0 ? Vector3.UnitX : (i == 1 ? Vector3.UnitY : Vector3.UnitZ);

        // If the axis points mostly along the camera forward direction, shift the label
        // along camera right/up to avoid placing it on top of the axis line.
        float axisAlignment = MathF.Abs(Vector3.Dot(forwardWorld, mainAxis));
        Vector3 perpOffset = Vector3.Zero;
        // An axis that is more than 85% aligned with the view direction projects nearly onto a
        // point. In that case the letter would cover the shaft, so it is shifted right and up.
        if (axisAlignment > 0.85f)
        {
          // Offset mostly along camera right; reduce vertical overlap with the line.
          float rightAmt = 0.35f * labelScale;
          float upAmt = 0.20f * labelScale;
          perpOffset = (rightWorld * rightAmt) + (upWorld * upAmt);
        }

        // Compute per-letter scale along X (rightWorld) so letter height == labelScale
        var (uvMin, uvMax) = _characterUVs[chars[i]];
        var uvWidth = uvMax.X - uvMin.X;   // glyph UV width
        var uvHeight = uvMax.Y - uvMin.Y;  // glyph UV height
        // A zero UV height falls back to a square aspect to avoid dividing by zero.
        float glyphAspect = uvHeight > 0 ? uvWidth / uvHeight : 1.0f; // glyph aspect (w/h)
        // The order with row vectors is scale first, then align with the camera, then translate.
        // This keeps the quad facing the camera at any position.
        var modelA = Matrix4x4.CreateScale(labelScale * glyphAspect, labelScale, 1.0f) * cameraRotation * Matrix4x4.CreateTranslation(positions[i] + perpOffset);
        _labelTechnique.SetModel(modelA);

        _labelTechnique.SetView(view);
        _labelTechnique.SetProjection(projection);
        _labelTechnique.SetUvOffset(new Vector2(uvMin.X, uvMin.Y));
        _labelTechnique.SetUvScale(new Vector2(uvWidth, uvHeight));
        _gl.DrawElements(PrimitiveType.Triangles, 6, DrawElementsType.UnsignedInt, (void*)0);
      }

      // Optionally draw a debug quad showing the entire font atlas (disable by setting `ShowFontAtlasDebug = false`)
      if (ShowFontAtlasDebug && _debugAtlasVao != null)
      {
        _debugAtlasVao.Bind();
        // The debug quad shows the whole texture, so the per-glyph UV window is reset to the full
        // 0..1 range.
        _labelTechnique.SetUvOffset(new Vector2(0f, 0f));
        _labelTechnique.SetUvScale(new Vector2(1f, 1f));
        // A value of zero or less falls back to the axis length.
        var atlasScale = FontAtlasDebugSize <= 0 ? AxisLength : FontAtlasDebugSize;
        var modelAtlas = Matrix4x4.CreateScale(atlasScale, 1.0f, atlasScale) * Matrix4x4.CreateTranslation(0, 0, 0);
        _labelTechnique.SetModel(modelAtlas);
        _labelTechnique.SetView(view);
        _labelTechnique.SetProjection(projection);
        _gl.DrawElements(PrimitiveType.Triangles, 6, DrawElementsType.UnsignedInt, (void*)0);
      }

      // Unbind texture and disable blend to avoid leaking state into later draws
      _gl.BindTexture(TextureTarget.Texture2D, 0);
      // Blending is turned off unconditionally, even if the caller had it enabled before this
      // call.
      _gl.Disable(EnableCap.Blend);

      GlErrorException.ThrowIfError(_gl);
    }
  }

  /// <summary>
  /// Releases all managed and unmanaged resources associated with the gizmo.
  /// </summary>
  public void Dispose()
  {
    // Dispose buffers and VAOs
    _xEbo?.Dispose(); _xVao?.Dispose(); _xVbo?.Dispose();
    // Each axis owns its own VAO and buffers, so disposing them in this order leaves no shared
    // object freed twice.
    _yEbo?.Dispose(); _yVao?.Dispose(); _yVbo?.Dispose();
    _zEbo?.Dispose(); _zVao?.Dispose(); _zVbo?.Dispose();

    _technique?.Dispose();

    // Label resources
    _labelVao?.Dispose();
    _labelVbo?.Dispose();
    _labelEbo?.Dispose();
    _labelTechnique?.Dispose();

    // Debug atlas resources
    _debugAtlasVao?.Dispose();
    _debugAtlasVbo?.Dispose();
    _debugAtlasEbo?.Dispose();
  }

  /// <summary>
  /// Generates the geometry for a gizmo axis visualization (cylinder shaft).
  /// </summary>
  /// <param name="axisLength">The total length of the axis.</param>
  /// <param name="cylinderRadiusRatio">The ratio of cylinder radius to axis length (default is 0.025).</param>
  /// <param name="coneHeightRatio">The ratio of cone height to axis length (default is 0.2); not used by the generated geometry.</param>
  /// <param name="coneRadiusRatio">The ratio of cone base radius (default is 0.06); not used by the generated geometry.</param>
  /// <param name="segments">Number of segments used to approximate the cylinder shape (default is 16).</param>
  /// <returns>
  /// A tuple containing the vertex array and index array representing the gizmo axis geometry.
  /// </returns>
  public static (VertexPn[] vertices, uint[] indices) GenerateGizmoAxis(
    float axisLength,
    float cylinderRadiusRatio = 2.5f / 100,
    float coneHeightRatio = 20f / 100,
    float coneRadiusRatio = 6f / 100,
    int segments = 16)
  {
    // Calculate cylinder dimensions
    // Radius is the ratio of axis length (0 to 1)
    float cylinderRadius = axisLength * cylinderRadiusRatio;
    float cylinderHeight = axisLength;


    var vertsList = new List<VertexPn>();
    var indsList = new List<uint>();

    // Generate cylinder
    var (cylinderVerts, cylinderInds) = GeometryGenerator.GenerateCylinder(
      cylinderRadius,
      cylinderHeight,
      segments);

    // Add cylinder vertices and indices
    uint cylinderBaseIndex = (uint)vertsList.Count;
    vertsList.AddRange(cylinderVerts);
    foreach (var idx in cylinderInds)
    {
      indsList.Add(idx + cylinderBaseIndex);
    }

    return (vertsList.ToArray(), indsList.ToArray());
  }
}
