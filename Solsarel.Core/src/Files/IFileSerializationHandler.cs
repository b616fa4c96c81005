namespace Solsarel.Core.Files;

/// <summary>
/// Loads and saves objects of one type as files.
/// </summary>
public interface IFileSerializationHandler<T>
{
    Task<T?> LoadAsync(string path);

    Task SaveAsync(T item, string path);
}
