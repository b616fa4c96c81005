using System.Text;

namespace Solsarel.Core.Files;

/// <summary>
/// File access for one area of the disk. Relative paths are taken inside the service's root
/// directory; absolute paths are used as they are.
/// </summary>
public interface IFileService
{
    string CombineToPath(string directory, string name);
    DirectoryInfo CreateDirectory(string path);
    bool DirectoryExists(string path);
    bool FileExists(string path);
    FileInfo GetFileInfo(string path);

    /// <summary>
    /// The files of the directory whose extension is one of those given, in any case.
    /// </summary>
    IEnumerable<FileInfo> EnumerateFiles(string directory, params string[] extensions);

    void CopyFile(string source, string destination, bool overwrite);
    void MoveFile(string source, string destination, bool overwrite);
    void DeleteFile(string path);

    string ReadAllText(string path, Encoding encoding);
    Task<string> ReadAllTextAsync(string path, Encoding encoding);
    Task<string> ReadFileAsync(string path);

    /// <summary>
    /// Writes through a temporary file, so the old content stays whole if the write fails.
    /// </summary>
    Task WriteAllTextAsync(string path, string text, Encoding encoding);

    /// <summary>
    /// Forces the file's content out to the disk, for example before a drive is pulled.
    /// </summary>
    void Flush(string path);

    DriveInfo[] GetRemovableDrives();
    void EjectRemovableDrive(string mountPath);
    Task EjectRemovableDriveAsync(string mountPath);

    /// <summary>
    /// Why the name cannot be used, or null when it can; see FileNames.Problem.
    /// </summary>
    string? NameProblem(string name, string what, string extension);

    /// <summary>
    /// The file or directory in the directory that already has the name, compared as the disk
    /// would, or null. The item at except does not count, so an item can be renamed onto itself.
    /// </summary>
    FileSystemInfo? NameTaken(string directory, string name, string? except);

    /// <summary>
    /// A message for the user about a failed file operation.
    /// </summary>
    string Problem(Exception exception);

    /// <summary>
    /// The path as the user knows it: relative to the root inside it, else its last part.
    /// </summary>
    string ShownName(string path);
}
