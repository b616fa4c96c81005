/*
 * Turns objects to and from JSON text with the given serializer options and leaves path resolution
 * and all disk access to the file service.
 */
using System.Text;
using System.Text.Json;

namespace Solsarel.Core.Files;

/// <summary>
/// Keeps objects as UTF-8 JSON files, read and written through the file service.
/// </summary>
public class JsonSerializationFileHandler<T> : IFileSerializationHandler<T>
{
    private readonly JsonSerializerOptions _options;
    private readonly IFileService _fileService;

    public JsonSerializationFileHandler(JsonSerializerOptions options, IFileService fileService)
    {
        _options = options;
        _fileService = fileService;
    }

    public async Task<T?> LoadAsync(string path)
    {
        var json = await _fileService.ReadAllTextAsync(path, Encoding.UTF8);
        // The JSON literal null yields default(T), so a reference type comes back as null;
        // malformed text throws JsonException.
        return JsonSerializer.Deserialize<T>(json, _options);
    }

    /// <summary>
    /// Saved text is UTF-8 without a byte order mark.
    /// </summary>
    public Task SaveAsync(T item, string path) =>
        _fileService.WriteAllTextAsync(path, JsonSerializer.Serialize(item, _options), new UTF8Encoding(false));
}
