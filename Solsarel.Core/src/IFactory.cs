namespace Solsarel.Core;

/// <summary>
/// Creates instances of T on demand, for callers that need a fresh object each time.
/// </summary>
public interface IFactory<out T>
{
    T Create();
}
