using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Solsarel.Core;
using Solsarel.Core.Files;

namespace Solsarel.Gui.Avalonia.Files;

/// <summary>
/// A directory tree under a set of roots. A directory's subdirectories are read when it is
/// selected.
/// </summary>
public partial class DirectoryFilterVm : ViewModelBase
{
    [ObservableProperty] private FileBrowserNode? _selectedDirectory;

    public ObservableCollection<FileBrowserNode> Directories { get; } = new();

    /// <summary>
    /// Replaces the tree with the given roots (path and shown name). The directory selected before
    /// is selected again when it is one of the new roots; otherwise the first root is.
    /// </summary>
    public void SetRoots(IEnumerable<(string Path, string Name)> roots)
    {
        var previous = SelectedDirectory?.Path;
        Directories.Clear();
        foreach (var (path, name) in roots)
        {
            if (Directory.Exists(path))
                Directories.Add(new FileBrowserNode(path, name, FileRepositoryNodeType.Directory, name,
                    Directory.GetLastWriteTime(path)));
        }

        SelectedDirectory = Directories.FirstOrDefault(d => d.Path == previous) ?? Directories.FirstOrDefault();
    }

    partial void OnSelectedDirectoryChanged(FileBrowserNode? value)
    {
        if (value is null)
            return;

        value.Children.Clear();
        try
        {
            foreach (var directory in new DirectoryInfo(value.Path).EnumerateDirectories().OrderBy(d => d.Name))
            {
                value.Children.Add(new FileBrowserNode(directory.FullName, directory.Name,
                    FileRepositoryNodeType.Directory, value.From, directory.LastWriteTime));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unreadable directory is shown without subdirectories.
        }
    }
}
