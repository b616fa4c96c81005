namespace Solsarel.Core.Files;

/// <summary>
/// The files the user opened last, newest first, at most MaximumFiles of them.
/// </summary>
public interface IRecentFileManager
{
    int MaximumFiles { get; set; }

    Task PushRecentFile(string filePath);

    string? GetMostRecentFile();

    string[] GetRecentFiles();

    void RemoveRecentFile(string filePath);
}
