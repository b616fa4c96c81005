/*
 * Writes files by filling a hidden temporary file in the same directory, flushing it to disk, and
 * then moving it over the target, so the target holds either its old content or the whole new
 * content. Before the move, the old file's Unix mode is carried over, and an optional backup copy
 * is made. If the temporary file cannot be created because access is denied and the target already
 * exists, the target is written in place instead. Symbolic links are resolved, so the file they
 * point to is replaced and the link itself is kept.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Solsarel.Core.Files;

public static class SafeFile
{
    /// <summary>
    /// Matches the names built by OpenTemp: a dot, the original name, a dot, a 32-digit lowercase
    /// hex GUID, then ".tmp".
    /// </summary>
    private static readonly Regex TempName = new(@"^\.(.+)\.[0-9a-f]{32}\.tmp$");

    public static void WriteAllText(string path, string text, Encoding encoding, string? backupPath = null) =>
        WriteAllBytes(path, Encoded(text, encoding), backupPath);

    public static Task WriteAllTextAsync(string path, string text, Encoding encoding, string? backupPath = null) =>
        WriteAllBytesAsync(path, Encoded(text, encoding), backupPath);

    public static void WriteAllBytes(string path, byte[] bytes, string? backupPath = null)
    {
        // ResolveLinkTarget(true) follows a chain of links to the final file.
        path = Target(path);
        var file = OpenTemp(path, false, out var temp);
        // In-place fallback: this write is not atomic and backupPath is ignored.
        if (file == null)
        {
            File.WriteAllBytes(path, bytes);
            return;
        }
        try
        {
            using (file)
            {
                file.Write(bytes);
                // Flush(true) pushes the data to the disk before the rename, so a crash cannot
                // leave a renamed but empty file.
                file.Flush(true);
            }
            Replace(temp, path, backupPath);
        }
        catch
        {
            // Any failure, including one in Replace, removes the temporary file and then rethrows
            // the original exception.
            TryDelete(temp);
            throw;
        }
    }

    public static async Task WriteAllBytesAsync(string path, byte[] bytes, string? backupPath = null)
    {
        path = Target(path);
        var file = OpenTemp(path, true, out var temp);
        if (file == null)
        {
            await File.WriteAllBytesAsync(path, bytes);
            return;
        }
        try
        {
            await using (file)
            {
                await file.WriteAsync(bytes);
                // A synchronous flush to disk; WriteAsync only fills the file buffers.
                file.Flush(true);
            }
            Replace(temp, path, backupPath);
        }
        catch
        {
            TryDelete(temp);
            throw;
        }
    }

    public static string Unhidden(string name)
    {
        var match = TempName.Match(name);
        // Turns a temporary name back into the name of the file it replaces, and returns any other
        // name unchanged.
        return match is { Success: true } ? match.Groups[1].Value : name;
    }

    private static byte[] Encoded(string text, Encoding encoding)
    {
        // GetBytes leaves out the byte order mark, so it is prepended here when the encoding has
        // one.
        var preamble = encoding.GetPreamble();
        var bytes = encoding.GetBytes(text);
        var result = new byte[preamble.Length + bytes.Length];
        preamble.CopyTo(result, 0);
        bytes.CopyTo(result, preamble.Length);
        return result;
    }

    private static string Target(string path)
    {
        if (!File.Exists(path))
            return path;
        // Returns the path unchanged when it is not a link.
        return new FileInfo(path).ResolveLinkTarget(true)?.FullName ?? path;
    }

    private static FileStream? OpenTemp(string path, bool async, out string temp)
    {
        // GetFullPath makes sure a bare file name gets the current directory and not a null
        // directory.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        temp = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // CreateNew never opens an existing file, so a name clash throws instead of
            // overwriting it.
            return new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, async);
        }
        catch (UnauthorizedAccessException) when (File.Exists(path))
        {
            // Only an access refusal on an existing target leads to the in-place fallback; every
            // other error propagates.
            return null;
        }
    }

    private static void Replace(string temp, string path, string? backupPath)
    {
        if (File.Exists(path))
        {
            // The mode is copied to the temporary file before the move, so the replaced file keeps
            // its permissions.
            KeepMode(path, temp);
            if (backupPath != null)
                File.Copy(path, backupPath, true);
        }
        // The overwriting move replaces the target in one step; because the temporary file is in
        // the same directory, it stays on the same volume.
        File.Move(temp, path, true);
    }

    private static void KeepMode(string from, string to)
    {
        // Unix modes only; any failure is ignored, so the write still succeeds with the temporary
        // file's default mode.
        if (OperatingSystem.IsWindows())
            return;
        try
        {
            File.SetUnixFileMode(to, File.GetUnixFileMode(from));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Cleanup is best effort, so it never hides the exception that is being rethrown.
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
