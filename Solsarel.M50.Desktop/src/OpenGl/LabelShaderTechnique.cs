using System.Numerics;
using Silk.NET.OpenGLES;

namespace Solsarel.M50.Desktop.OpenGl;

/// <summary>
/// Encapsulates shader-based text rendering operations using OpenGL.
/// </summary>
public class LabelShaderTechnique : IShaderTechnique
{
  private readonly ShaderProgram _shaderProgram;
  private readonly GL _gl;
  private int _modelLocation;
  private int _viewLocation;
  private int _projectionLocation;
  private int _textureLocation;
  private int _uvOffsetLocation;
  private int _uvScaleLocation;

  /// <summary>
  /// Creates a new instance of the <see cref="LabelShaderTechnique"/> class.
  /// Encapsulates shader-based text rendering operations using OpenGL.
  /// </summary>
  /// <param name="gl">An instance of the OpenGL API used for rendering.</param>
  /// <param name="shaderProgram">The shader program employed for text rendering.</param>
  public LabelShaderTechnique(GL gl, ShaderProgram shaderProgram)
  {
    _gl = gl;
    _shaderProgram = shaderProgram;
  }

  /// <summary>
  /// Initializes the shader technique by loading the necessary shaders
  /// and retrieving uniform locations from the shader program.
  /// </summary>
  /// <param name="shaderDirectory">The directory where the shader files are located.</param>
  public void Initialize(string shaderDirectory)
  {
    string vertPath = Path.Combine(shaderDirectory, "label.vert");
    string fragPath = Path.Combine(shaderDirectory, "label.frag");
    // Shaders are loaded by file name from shaderDirectory. A missing file fails inside
    // ShaderProgram before Link is called.
    _shaderProgram.AddShader(ShaderType.VertexShader, vertPath);
    _shaderProgram.AddShader(ShaderType.FragmentShader, fragPath);
    _shaderProgram.Link();

    // These uniform names must match label.vert and label.frag. Under GL semantics an unmatched
    // name yields location -1, and setting it is silently ignored.
    _modelLocation = _shaderProgram.GetUniformLocation("uModel");
    _viewLocation = _shaderProgram.GetUniformLocation("uView");
    _projectionLocation = _shaderProgram.GetUniformLocation("uProjection");
    // This sampler receives a texture unit index, not a texture id. Render binds the atlas to unit
    // 0 and passes 0 here.
    _textureLocation = _shaderProgram.GetUniformLocation("fontTexture");
    _uvOffsetLocation = _shaderProgram.GetUniformLocation("uvOffset");
    _uvScaleLocation = _shaderProgram.GetUniformLocation("uvScale");
  }

  /// <summary>
  /// Enables the shader program for rendering.
  /// </summary>
  public void Enable()
  {
    _shaderProgram.Enable();
  }

  /// <summary>
  /// Sets the model transformation matrix for the shader technique.
  /// </summary>
  /// <param name="model">The 4x4 matrix representing the model transformation.</param>
  public void SetModel(Matrix4x4 model)
  {
    _shaderProgram.SetUniform(_modelLocation, model);
  }

  /// <summary>
  /// Sets the view matrix for the shader.
  /// </summary>
  /// <param name="view">The view matrix to be applied.</param>
  public void SetView(Matrix4x4 view)
  {
    _shaderProgram.SetUniform(_viewLocation, view);
  }

  /// <summary>
  /// Sets the projection matrix for the shader.
  /// </summary>
  /// <param name="projection">The projection matrix to be applied.</param>
  public void SetProjection(Matrix4x4 projection)
  {
    _shaderProgram.SetUniform(_projectionLocation, projection);
  }

  /// <summary>
  /// Sets the texture unit to be used for text rendering in the shader.
  /// </summary>
  /// <param name="textureUnit">The texture unit to bind for text rendering.</param>
  public void SetTexture(int textureUnit)
  {
    // Uniform1 and Uniform2 apply to the current program, so Enable must be called before these
    // setters.
    _gl.Uniform1(_textureLocation, textureUnit);
  }

  /// <summary>
  /// Sets the UV offset for text rendering in the shader technique.
  /// </summary>
  /// <param name="offset">The UV offset to apply for text mapping.</param>
  public void SetUvOffset(Vector2 offset)
  {
    // In the current shader program, the glyph rectangle's lower UV corner is taken from here. The
    // label quad's 0..1 UVs are mapped through this offset and the scale below.
    _gl.Uniform2(_uvOffsetLocation, offset.X, offset.Y);
  }

  /// <summary>
  /// Sets the UV scale for text rendering in the shader technique.
  /// </summary>
  /// <param name="scale">The UV scale to control text size mapping.</param>
  public void SetUvScale(Vector2 scale)
  {
    _gl.Uniform2(_uvScaleLocation, scale.X, scale.Y);
  }

  /// <summary>
  /// Releases the resources used by the <see cref="LabelShaderTechnique"/>.
  /// </summary>
  public void Dispose()
  {
    // This technique owns the program passed to its constructor and disposes it. The program must
    // not be shared with another technique.
    _shaderProgram.Dispose();
  }
}
