/*
 * Drives the file dialog. Refresh gives the directory tree a "Local" root, when a path is set,
 * plus the removable drive roots, then lists the files again. Choosing a file copies its name into
 * the editable name entry. Okay combines the selected directory with the trimmed name,
 * NewDirectory creates a subdirectory named by the entry, and the dialog service shows any
 * problems.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.Gui.Avalonia.VirtualKeyboard;

namespace Solsarel.Gui.Avalonia.Files;

/// <summary>
/// Picks a file to open or a name to save under: the local programs directory and the removable
/// drives are browsed, files are listed by ExtensionFilters, and a picked file fills the name.
/// With okay, SelectedPath is the name in the selected directory.
/// </summary>
public partial class FileDialogVm : DialogViewModelBase
{
    private readonly IFileService _fileService;
    private readonly IDialogService _dialogService;

    [ObservableProperty] private string _title = string.Empty;

    public FileDialogVm(IFileService fileService, IDialogService dialogService)
    {
        _fileService = fileService;
        _dialogService = dialogService;
        FileFilterVm = new FileFilterVm(fileService);
        // Only a non-null selection copies a name, so clearing the file selection keeps what was
        // typed.
        FileFilterVm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(FileFilterVm.SelectedFile) && FileFilterVm.SelectedFile is { } file)
                NameVm.Value = file.Name;
        };
        NameVm = new TitledTextBoxEntryVm
        {
            Title = "Name",
            VirtualKeyboardTag = new VirtualKeyboardTag { KeyboardType = VirtualKeyboardType.Standard, Title = "Name" }
        };
    }

    public FileFilterVm FileFilterVm { get; }

    public TitledTextBoxEntryVm NameVm { get; }

    /// <summary>
    /// Forwards to the file filter, which reads the value at its next file listing.
    /// </summary>
    public string[] ExtensionFilters
    {
        get => FileFilterVm.ExtensionFilters;
        set => FileFilterVm.ExtensionFilters = value;
    }

    public string LocalProgramsRootDirectoryPath { get; set; } = string.Empty;

    public MessageBoxDialogResult Result { get; private set; } = MessageBoxDialogResult.Cancel;

    public string? SelectedPath { get; private set; }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        Refresh();
    }

    [RelayCommand]
    private void Refresh()
    {
        var roots = new List<(string Path, string Name)>();
        // The local root comes first, so it becomes the default selection when the previous
        // selection is not among the new roots.
        if (!string.IsNullOrEmpty(LocalProgramsRootDirectoryPath))
            roots.Add((LocalProgramsRootDirectoryPath, "Local"));
        roots.AddRange(_fileService.GetRemovableDrives().Select(d => (d.RootDirectory.FullName, "USB " + d.Name)));
        FileFilterVm.DirectoryFilterVm.SetRoots(roots);
        // Lists files for whichever directory SetRoots selected; with no roots, it just empties
        // the list.
        FileFilterVm.RefreshFiles();
    }

    /// <summary>
    /// Makes a directory named as the name entry in the selected directory, and selects it.
    /// </summary>
    [RelayCommand]
    private async Task NewDirectory()
    {
        var parent = FileFilterVm.DirectoryFilterVm.SelectedDirectory;
        if (parent is null)
            return;

        var name = NameVm.Value?.Trim() ?? string.Empty;
        // Name rules are checked first, and only a valid name is checked against the parent's
        // existing entries; an existing "jobs" gives "jobs already exists".
        var problem = _fileService.NameProblem(name, "Directory", string.Empty)
                      ?? (_fileService.NameTaken(parent.Path, name, null) is not null ? $"{name} already exists" : null);
        if (problem is not null)
        {
            await _dialogService.ShowMessage("New Directory", problem);
            return;
        }

        try
        {
            // Only IO and access failures are caught and reported; other exceptions propagate out
            // of the command.
            _fileService.CreateDirectory(_fileService.CombineToPath(parent.Path, name));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            await _dialogService.ShowMessage("New Directory", _fileService.Problem(e));
            return;
        }

        // Reading the parent's subdirectories again shows the new one, which is then selected.
        FileFilterVm.DirectoryFilterVm.SelectedDirectory = null;
        // Clearing the selection first forces a change notification, so reselecting the same
        // parent rereads its children from disk.
        FileFilterVm.DirectoryFilterVm.SelectedDirectory = parent;
        // Selects the child with exactly the new name, or stays on the parent if that child is not
        // listed.
        FileFilterVm.DirectoryFilterVm.SelectedDirectory =
            parent.Children.FirstOrDefault(c => c.Name == name) ?? parent;
        // Cleared so the directory's name is not taken as the file name at Okay.
        NameVm.Value = string.Empty;
    }

    [RelayCommand]
    private void OkaySelected()
    {
        var directory = FileFilterVm.DirectoryFilterVm.SelectedDirectory;
        // A blank name or no selected directory yields Okay with SelectedPath null, so callers
        // must check both.
        SelectedPath = directory is null || string.IsNullOrWhiteSpace(NameVm.Value)
            ? null
            : _fileService.CombineToPath(directory.Path, NameVm.Value.Trim());
        Result = MessageBoxDialogResult.Okay;
        CloseDialog();
    }

    [RelayCommand]
    private void CancelSelected()
    {
        SelectedPath = null;
        Result = MessageBoxDialogResult.Cancel;
        CloseDialog();
    }
}
