using System.Numerics;
using Silk.NET.OpenGLES;

namespace Solsarel.M50.Desktop.OpenGl;

/// <summary>
/// Encapsulates the shader program and related functionality for applying lighting effects in 3D rendering environments.
/// </summary>
public class LightingShaderTechnique : IShaderTechnique
{
  private readonly ShaderProgram _shaderProgram;
  private int _mvpLocation;

  /// <summary>
  /// Initializes a new instance of the <see cref="LightingShaderTechnique"/> class with the specified shader program.
  /// </summary>
  /// <param name="shaderProgram">The shader program to be used for encapsulating lighting effects.</param>
  public LightingShaderTechnique(ShaderProgram shaderProgram)
  {
    // This technique takes ownership of the program and disposes it in Dispose.
    _shaderProgram = shaderProgram;
  }

  /// <summary>
  /// Initializes the lighting shader technique by loading and linking vertex and fragment shaders from the specified directory, and retrieving uniform locations required for lighting computations.
  /// </summary>
  /// <param name="shaderDirectory">The directory containing the shader files to be used for initialization.</param>
  public void Initialize(string shaderDirectory)
  {
    string vertPath = Path.Combine(shaderDirectory, "lighting.vert");
    string fragPath = Path.Combine(shaderDirectory, "lighting.frag");
    _shaderProgram.AddShader(ShaderType.VertexShader, vertPath);
    _shaderProgram.AddShader(ShaderType.FragmentShader, fragPath);
    _shaderProgram.Link();

    // The shader receives a single combined matrix, so callers must multiply model, view and
    // projection themselves before SetMvp.
    _mvpLocation = _shaderProgram.GetUniformLocation("mvp");
  }

  /// <summary>
  /// Enables the shader program associated with this lighting effect.
  /// </summary>
  public void Enable()
  {
    _shaderProgram.Enable();
  }

  /// <summary>
  /// Updates the model-view-projection uniform in the shader using the provided matrix.
  /// </summary>
  /// <param name="mvp">The 4x4 model-view-projection matrix to be applied in the shader.</param>
  public void SetMvp(Matrix4x4 mvp)
  {
    // The program must be enabled first if ShaderProgram.SetUniform targets the current program.
    _shaderProgram.SetUniform(_mvpLocation, mvp);
  }

  /// <summary>
  /// Releases unmanaged resources associated with the shader program.
  /// </summary>
  public void Dispose()
  {
    _shaderProgram.Dispose();
  }
}
