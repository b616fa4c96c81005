/*
 * Checks the names and paths for creating, moving, copying and restoring files and directories
 * before anything is done, and returns a FileCheck. Each check first validates any new name
 * through files.NameProblem, then asks the private Taken helper whether the target name is already
 * in use in the destination directory. An existing file can be reported as replaceable, but an
 * existing directory is always a refusal. Callers usually pass the result to ProceedAsync in
 * FileCheckDialogs.
 */
namespace Solsarel.Core.Files;

public sealed class FileOperations(IFileService files)
{
    public string PathFor(string directory, string name, string extension) =>
        files.CombineToPath(directory, FileNames.WithExtension(name, extension));

    public static string Shown(FileSystemInfo info) =>
        info is FileInfo ? Path.GetFileNameWithoutExtension(info.Name) : info.Name;

    public FileCheck CheckNewDirectory(string parent, string name)
    {
        var problem = files.NameProblem(name, "Directory name", "");
        if (problem != null)
            return new(problem);
        var existing = files.NameTaken(parent, name, null);
        return existing == null
            ? FileCheck.Clear
            : new($"{Shown(existing)} already exists in {files.ShownName(parent)}");
    }

    public FileCheck CheckNewFile(string directory, string name, string extension, bool replaceable)
    {
        // A blank name is reported as it is, before an extension is added, so the message is about
        // the empty name and not about something like ".txt".
        if (string.IsNullOrWhiteSpace(name))
            return new(files.NameProblem(name, "File name", ""));
        var fileName = FileNames.WithExtension(name, extension);
        // Cuts extension.Length characters off the end and validates what is left. For example,
        // with "notes" and ".txt" the combined name "notes.txt" is checked as "notes", and the
        // extension is passed separately.
        var problem = files.NameProblem(fileName[..^extension.Length], "File name", extension);
        return problem == null ? Taken(directory, fileName, null, replaceable) : new(problem);
    }

    public FileCheck CheckMoveFile(string source, string destination, bool copy, string extension)
    {
        // The comparison is ordinal, so a change that only differs in letter case is a real rename
        // and not Unchanged.
        if (string.Equals(source, destination, StringComparison.Ordinal))
            return new(Unchanged: true);
        var name = Path.GetFileNameWithoutExtension(destination);
        // The name is only validated when it changes, so moving a file under its existing name is
        // never refused by the name rules.
        if (!string.Equals(name, Path.GetFileNameWithoutExtension(source), StringComparison.Ordinal))
        {
            var problem = files.NameProblem(name, "File name", extension);
            if (problem != null)
                return new(problem);
        }
        // In a move, source is passed as the excluded path, and an existing file at the
        // destination may be replaced. In a copy, nothing is excluded.
        return Taken(Path.GetDirectoryName(destination) ?? "", Path.GetFileName(destination),
            copy ? null : source, true);
    }

    public FileCheck CheckMoveDirectory(string source, string destination)
    {
        // Trailing separators are trimmed so that "a/b/" and "a/b" compare as equal, and so that
        // Path.GetFileName returns "b" and not an empty string.
        source = Path.TrimEndingDirectorySeparator(source);
        destination = Path.TrimEndingDirectorySeparator(destination);
        if (string.Equals(source, destination, StringComparison.Ordinal))
            return new(Unchanged: true);
        var name = Path.GetFileName(destination);
        if (!string.Equals(name, Path.GetFileName(source), StringComparison.Ordinal))
        {
            var problem = files.NameProblem(name, "Directory name", "");
            if (problem != null)
                return new(problem);
        }
        // Refuses moving a directory into itself or into its own subtree, for example "/x/a" to
        // "/x/a/b".
        if (FileNames.IsSameOrInside(destination, source))
            return new($"{Path.GetFileName(source)} cannot go inside itself");
        // replaceable is false, so any existing entry at the destination is a refusal.
        return Taken(Path.GetDirectoryName(destination) ?? "", name, source, false);
    }

    public FileCheck CheckRestore(DeletedItem item)
    {
        var directory = Path.GetDirectoryName(item.OriginalPath)!;
        // A deleted file may overwrite a file now at its old path, but a deleted directory needs
        // the name to be free.
        return Taken(directory, Path.GetFileName(item.OriginalPath), null, !item.IsDirectory);
    }

    private FileCheck Taken(string directory, string name, string? except, bool replaceable)
    {
        var existing = files.NameTaken(directory, name, except);
        if (existing == null)
            return FileCheck.Clear;
        // A match that is a directory is refused even when replaceable is true.
        return replaceable && existing is FileInfo
            ? new FileCheck(Taken: existing)
            : new($"{Shown(existing)} already exists in {files.ShownName(directory)}");
    }
}
