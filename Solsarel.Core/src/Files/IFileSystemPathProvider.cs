namespace Solsarel.Core.Files;

/// <summary>
/// Knows where the program's files and directories are, each under a key. Paths may carry the
/// ${ROOT} token for the data root, so stored paths survive a move of the data root.
/// </summary>
public interface IFileSystemPathProvider
{
    void RegisterFilePath(string key, string path);

    void RegisterDirectory(string key, string path, bool createIfMissing);

    string GetTokenizedPath(string path);

    string GetDeTokenizedPath(string path);

    /// <summary>
    /// The file registered under the key, or the default item for an unknown key.
    /// </summary>
    FileSystemPathProviderItem GetPathForFile(string key);

    /// <summary>
    /// The directory registered under the key, or the default item for an unknown key.
    /// </summary>
    FileSystemPathProviderDirectoryItem GetDirectory(string key);

    IList<FileSystemPathProviderItem> GetAllFilePaths();

    IList<FileSystemPathProviderDirectoryItem> GetAllDirectories();
}

public class FileSystemPathProviderItem
{
    public string Path { get; init; } = string.Empty;
    public string? DisplayName { get; init; }
}

public class FileSystemPathProviderDirectoryItem : FileSystemPathProviderItem
{
    public bool CreateIfMissing { get; init; }
}
