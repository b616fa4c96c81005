using System.Collections.ObjectModel;

namespace Solsarel.Core.Files;

/// <summary>
/// A file or directory shown by the file and directory browsers. From names the place (folder or
/// removable drive) the node was listed under.
/// </summary>
public class FileBrowserNode(string path, string name, FileRepositoryNodeType nodeType, string from, DateTime lastModified)
{
    public string Path { get; } = path;

    public string Name { get; } = name;

    public FileRepositoryNodeType NodeType { get; } = nodeType;

    public string From { get; } = from;

    public DateTime LastModified { get; } = lastModified;

    public string LastModifiedText => LastModified.ToString("g");

    public ObservableCollection<FileBrowserNode> Children { get; } = new();
}
