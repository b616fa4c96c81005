/*
 * Keeps a file grid in step with a directory tree. Every SelectedDirectory change lists the
 * directory's files again, filtered by ExtensionFilters through the file service and sorted by
 * name, into the collection behind a three-column flat grid. Grid row selection is copied into
 * SelectedFile.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using CommunityToolkit.Mvvm.ComponentModel;
using Solsarel.Core;
using Solsarel.Core.Files;

namespace Solsarel.Gui.Avalonia.Files;

/// <summary>
/// The directory tree beside the files of the selected directory that match ExtensionFilters.
/// </summary>
public partial class FileFilterVm : ViewModelBase
{
    private readonly IFileService _fileService;
    private readonly ObservableCollection<FileBrowserNode> _files = new();

    [ObservableProperty] private FileBrowserNode? _selectedFile;

    public FileFilterVm(IFileService fileService)
    {
        _fileService = fileService;
        DirectoryFilterVm = new DirectoryFilterVm();
        DirectoryFilterVm.PropertyChanged += DirectoryFilterVmOnPropertyChanged;

        FilesGridSource = new FlatTreeDataGridSource<FileBrowserNode>(_files)
        {
            Columns =
            {
                new TemplateColumn<FileBrowserNode>("Name", "FileNameCell", width: new(1, GridUnitType.Star)),
                new TemplateColumn<FileBrowserNode>("Modified", "FileWhenCell", width: new(1, GridUnitType.Auto)),
                new TemplateColumn<FileBrowserNode>("From", "FileFromCell", width: new(1, GridUnitType.Auto)),
            }
        };
        // Selection flows one way, from the grid to SelectedFile; setting SelectedFile in code
        // does not select a row.
        FilesGridSource.RowSelection!.SelectionChanged += (_, _) => SelectedFile = FilesGridSource.RowSelection.SelectedItem;
    }

    public DirectoryFilterVm DirectoryFilterVm { get; }

    public FlatTreeDataGridSource<FileBrowserNode> FilesGridSource { get; }

    public string[] ExtensionFilters { get; set; } = [];

    /// <summary>
    /// Reads the files of the selected directory again.
    /// </summary>
    public void RefreshFiles()
    {
        // Cleared before the null check, so having no selection leaves an empty list rather than
        // the previous directory's files.
        _files.Clear();
        var directory = DirectoryFilterVm.SelectedDirectory;
        if (directory is null)
            return;

        try
        {
            foreach (var file in _fileService.EnumerateFiles(directory.Path, ExtensionFilters).OrderBy(f => f.Name))
            {
                // Each file inherits its directory's From value, which traces back to the root's
                // shown name, such as "Local" or "USB " plus the drive name.
                _files.Add(new FileBrowserNode(file.FullName, file.Name, FileRepositoryNodeType.File, directory.From,
                    file.LastWriteTime));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unreadable directory lists no files.
        }
    }

    private void DirectoryFilterVmOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Also runs when the selection becomes null, which empties the list.
        if (e.PropertyName == nameof(DirectoryFilterVm.SelectedDirectory))
            RefreshFiles();
    }
}
