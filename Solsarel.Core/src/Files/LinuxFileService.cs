/*
 * Gives file access on Linux: most members pass their paths through Full, which anchors relative
 * paths at RootPath, and then call the System.IO APIs. Removable drives are the mounted, ready
 * volumes from the fixed mount list. Ejecting runs umount as a child process, and its exit code
 * and error output decide success. Problem and ShownName turn failures and paths into text for the
 * user, showing paths relative to RootPath where possible.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Solsarel.Core.Files;

/// <summary>
/// IFileService on the Linux file system. Removable drives are the volumes mounted on
/// RemovableMounts (the usbmount points /media/usb0 to /media/usb7); ejecting unmounts them.
/// </summary>
public class LinuxFileService : IFileService
{
    /// <summary>
    /// Only CheckUnmount writes to it.
    /// </summary>
    private readonly ILogger<LinuxFileService> _logger;

    public LinuxFileService(ILogger<LinuxFileService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The directory that relative paths are taken in.
    /// </summary>
    public string RootPath { get; init; } = string.Empty;

    public static IEnumerable<string> RemovableMounts { get; } =
        Enumerable.Range(0, 8).Select(i => $"/media/usb{i}").ToArray();

    /// <summary>
    /// GetFullPath also folds ".." segments: with RootPath "/data", "a/../b.txt" becomes
    /// "/data/b.txt". With an empty RootPath, relative paths resolve against the current directory.
    /// </summary>
    private string Full(string path) => Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(RootPath, path));

    /// <summary>
    /// Only joins the parts; unlike the other members, it does not resolve the result against
    /// RootPath.
    /// </summary>
    public string CombineToPath(string directory, string name) => Path.Combine(directory, name);

    public DirectoryInfo CreateDirectory(string path) => Directory.CreateDirectory(Full(path));

    public bool DirectoryExists(string path) => Directory.Exists(Full(path));

    public bool FileExists(string path) => File.Exists(Full(path));

    public FileInfo GetFileInfo(string path) => new(Full(path));

    /// <summary>
    /// Matching is by name suffix, ignoring case, so an extension given without its dot also
    /// matches names that merely end in those letters. No extensions yields no files.
    /// </summary>
    public IEnumerable<FileInfo> EnumerateFiles(string directory, params string[] extensions) =>
        new DirectoryInfo(Full(directory)).EnumerateFiles()
            .Where(f => extensions.Any(e => f.Name.EndsWith(e, StringComparison.OrdinalIgnoreCase)));

    public void CopyFile(string source, string destination, bool overwrite) =>
        File.Copy(Full(source), Full(destination), overwrite);

    public void MoveFile(string source, string destination, bool overwrite) =>
        File.Move(Full(source), Full(destination), overwrite);

    public void DeleteFile(string path) => File.Delete(Full(path));

    public string ReadAllText(string path, Encoding encoding) => File.ReadAllText(Full(path), encoding);

    public Task<string> ReadAllTextAsync(string path, Encoding encoding) => File.ReadAllTextAsync(Full(path), encoding);

    public Task<string> ReadFileAsync(string path) => File.ReadAllTextAsync(Full(path));

    public Task WriteAllTextAsync(string path, string text, Encoding encoding) =>
        SafeFile.WriteAllTextAsync(Full(path), text, encoding);

    /// <summary>
    /// The file must already exist, since FileMode.Open throws FileNotFoundException otherwise.
    /// </summary>
    public void Flush(string path)
    {
        // Flush(true) reaches the disk only through a stream that may write; opening for write
        // without truncating leaves the content as it is.
        using var stream = new FileStream(Full(path), FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
        stream.Flush(true);
    }

    public DriveInfo[] GetRemovableDrives() =>
        DriveInfo.GetDrives()
            .Where(d => RemovableMounts.Contains(Path.TrimEndingDirectorySeparator(d.Name)) && d.IsReady)
            .ToArray();

    public void EjectRemovableDrive(string mountPath)
    {
        using var process = StartUnmount(mountPath);
        // Standard error is read to its end before waiting, so umount cannot block on a full pipe
        // while this side waits for it to exit.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        CheckUnmount(process, mountPath, error);
    }

    public async Task EjectRemovableDriveAsync(string mountPath)
    {
        using var process = StartUnmount(mountPath);
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        CheckUnmount(process, mountPath, error);
    }

    private static Process StartUnmount(string mountPath)
    {
        var start = new ProcessStartInfo("umount")
        {
            RedirectStandardError = true,
            UseShellExecute = false
        };
        // ArgumentList hands the path over as one argument without shell quoting. Trimming turns
        // "/media/usb0/" into "/media/usb0".
        start.ArgumentList.Add(Path.TrimEndingDirectorySeparator(mountPath));
        // umount writes back everything still cached before it lets the drive go.
        return Process.Start(start) ?? throw new IOException("umount could not be started");
    }

    /// <summary>
    /// Any nonzero exit code is logged and raised as an IOException that names the drive as
    /// ShownName gives it, with umount's trimmed message.
    /// </summary>
    private void CheckUnmount(Process process, string mountPath, string error)
    {
        if (process.ExitCode == 0)
            return;
        _logger.LogWarning("Unmounting {MountPath} failed ({ExitCode}): {Error}", mountPath, process.ExitCode, error);
        throw new IOException($"{ShownName(mountPath)} could not be ejected: {error.Trim()}");
    }

    public string? NameProblem(string name, string what, string extension) => FileNames.Problem(name, what, extension);

    public FileSystemInfo? NameTaken(string directory, string name, string? except)
    {
        var dir = new DirectoryInfo(Full(directory));
        if (!dir.Exists)
            return null;
        // The excluded path is compared exactly and case-sensitively after trimming, so renaming
        // "a.txt" to "A.txt" with except "a.txt" finds no clash.
        var exceptFull = except == null ? null : Path.TrimEndingDirectorySeparator(Full(except));
        // Names are compared without case, since a removable FAT drive ignores it.
        return dir.EnumerateFileSystemInfos()
            .FirstOrDefault(i => FileNames.SameName(i.Name, name)
                                 && !string.Equals(Path.TrimEndingDirectorySeparator(i.FullName), exceptFull, StringComparison.Ordinal));
    }

    /// <summary>
    /// The arms are tried in order: FileNotFoundException, DirectoryNotFoundException and
    /// PathTooLongException derive from IOException, so they must come before the disk-full arm.
    /// Any other exception shows its own message.
    /// </summary>
    public string Problem(Exception exception) => exception switch
    {
        UnauthorizedAccessException => "Permission denied",
        FileNotFoundException e => $"{ShownName(e.FileName ?? "The file")} was not found",
        DirectoryNotFoundException => "The folder was not found",
        PathTooLongException => "The path is too long",
        // ENOSPC is 28 on Linux; HResult carries errno in the low bits.
        IOException e when (e.HResult & 0xFFFF) == 28 || (e.HResult & 0xFFFF) == 0x70 => "The disk is full",
        _ => exception.Message
    };

    public string ShownName(string path)
    {
        var full = Path.TrimEndingDirectorySeparator(Full(path));
        // An empty RootPath gives no relative form, so only the last path segment is shown.
        var root = string.IsNullOrEmpty(RootPath) ? null : Path.TrimEndingDirectorySeparator(Path.GetFullPath(RootPath));
        // With RootPath "/data", "docs/a.txt" shows as "docs/a.txt". The root itself is not longer
        // than the root, so it falls through and shows as "data".
        if (root != null && FileNames.IsSameOrInside(full, root) && full.Length > root.Length)
            return Path.GetRelativePath(root, full);
        // A path with no last segment, such as "/", is shown in full.
        return Path.GetFileName(full) is { Length: > 0 } name ? name : full;
    }
}
