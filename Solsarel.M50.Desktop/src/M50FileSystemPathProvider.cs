using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Solsarel.Core.Files;

namespace Solsarel.M50.Desktop;

/// <summary>
/// Represents a file system path provider for the M50 desktop application. The provider is responsible for setting custom paths for both
/// directories and files. These must be registered via the provider and can be retrieved by other components of the application in using the key specified
/// during registration.
/// </summary>
public class M50FileSystemPathProvider : IFileSystemPathProvider
{
    /// <summary>
    /// Keys use the default case-sensitive comparer; lookups of unknown keys fall back to the
    /// default item.
    /// </summary>
    private readonly Dictionary<string, FileSystemPathProviderItem> _filePaths = new();
    private readonly Dictionary<string, FileSystemPathProviderDirectoryItem> _directories = new();
    
    /// <summary>
    /// Gets the default path provider item, which specifies the root directory of the data file store.
    /// </summary>
    public required FileSystemPathProviderItem DefaultPathItem { get; init; }

    /// <inheritdoc />
    public void RegisterFilePath(string key, string path)
    {
        // Resolved against the current working directory at registration, so stored paths stay
        // absolute even if that directory changes later.
        path = Path.GetFullPath(path);

        // Add throws on a duplicate key, so each file key can be registered only once.
        _filePaths.Add(key, new FileSystemPathProviderItem
        {
            Path = path
        });
    }

    /// <inheritdoc />
    public void RegisterDirectory(string key, string path, bool createIfMissing)
    {
        path = Path.GetFullPath(path);

        // Registering the same directory key twice throws here as well.
        _directories.Add(key, new FileSystemPathProviderDirectoryItem
        {
            Path = path,
            CreateIfMissing = createIfMissing,
        });
    }

    /// <summary>
    /// Tokenizes the specified file system path by replacing any occurrences of the root data path
    /// with the placeholder token <c>${ROOT}</c>.
    /// </summary>
    /// <param name="path">The file system path to tokenize.</param>
    /// <returns>The tokenized file system path with the root data path replaced by <c>${ROOT}</c>.</returns>
    public string GetTokenizedPath(string path)
    {
        // Without a "data" registration this is the default item's path. Matching ignores case:
        // with root /srv/data, "/SRV/DATA/jobs/a.txt" becomes "${ROOT}/jobs/a.txt".
        var rootPath = GetDirectory("data").Path;
        
        // Replace the root data path with the token
        return path.Replace(rootPath, "${ROOT}", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Replaces the placeholder token in the specified path with the root data path.
    /// </summary>
    /// <param name="path">The input path that contains the placeholder token <c>${ROOT}</c>.</param>
    /// <returns>The path with the <c>${ROOT}</c> token replaced by the root data path.</returns>
    public string GetDeTokenizedPath(string path)
    {
        // Every occurrence of the token is replaced, in any letter case, so tokenizing and
        // de-tokenizing round-trip.
        var rootPath = GetDirectory("data").Path;

        // Replace the token with the root data path
        return path.Replace("${ROOT}", rootPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public FileSystemPathProviderItem GetPathForFile(string key) => _filePaths.GetValueOrDefault(key, DefaultPathItem);

    /// <inheritdoc />
    public FileSystemPathProviderDirectoryItem GetDirectory(string key) => _directories.GetValueOrDefault(key, new FileSystemPathProviderDirectoryItem
    {
        Path = DefaultPathItem.Path,
        DisplayName = DefaultPathItem.DisplayName,
        CreateIfMissing = false
    });

    /// <inheritdoc />
    public IList<FileSystemPathProviderItem> GetAllFilePaths() => _filePaths.Values.ToList();

    /// <inheritdoc />
    public IList<FileSystemPathProviderDirectoryItem> GetAllDirectories() => _directories.Values.ToList();
}
