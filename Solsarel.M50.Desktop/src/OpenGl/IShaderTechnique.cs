/*
 * Declares a shader technique: initialize from a shader directory, then enable.
 */
namespace Solsarel.M50.Desktop.OpenGl
{
    public interface IShaderTechnique
    {
        void Initialize(string shaderDirectory);
        void Enable();
    }
}
