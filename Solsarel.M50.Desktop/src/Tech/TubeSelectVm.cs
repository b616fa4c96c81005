/*
 * Lists part files under three kinds of root (the programs folder, each removable drive and a
 * sibling ".deleted" folder) and changes them through dialogs. Each command gets its input from
 * the name or directory dialog, has FileOperations check the change and the dialog service ask
 * whether to proceed, then runs the change inside RunFileActionAsync, which reports IO and access
 * errors and calls Refresh so the tree is rebuilt. New and Load first let TubeController check and
 * save the open part, then hand it the new one and push its path to the recent files.
 * LocalProgramsRootDirectoryPath must be set before activation, since the Deleted folder and every
 * soft-delete path are derived from it.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Gui.Avalonia.Files;
using Solsarel.Gui.Avalonia.SingleWindowApplication;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Tech;

/// <summary>
/// Browse: the part files in the programs folder and on USB drives. New, load, copy, move and
/// delete parts and directories; a part or directory deleted from the programs folder goes to the
/// Deleted folder beside it (same relative path), from where it can be restored or emptied.
/// </summary>
public partial class TubeSelectVm : ViewModelBase
{
    private readonly TubeController _tubeController;
    private readonly IFileService _fileService;
    private readonly IFileSerializationHandler<Tube> _tubeFiles;
    private readonly IDialogService _dialogService;
    private readonly IFactory<SingleVirtualKeyboardEntryDialogVm> _entryDialogFactory;
    private readonly IFactory<DirectoryDialogVm> _directoryDialogFactory;
    private readonly IRecentFileManager _recentFileManager;
    private readonly FileOperations _fileOperations;
    /// <summary>
    /// New parts are created and checked with the first listed extension only, while the filter
    /// below lists files of every extension in the set.
    /// </summary>
    private static readonly string Extension = ApplicationConstants.TubeFileExtensions[0];

    /// <summary>
    /// These three flags are recomputed together in FileFilterOnPropertyChanged whenever the filter
    /// or its directory tree changes.
    /// </summary>
    [ObservableProperty] private bool _isDirectorySelected;
    [ObservableProperty] private bool _isFileSelected;
    [ObservableProperty] private bool _isDeletedView;

    public TubeSelectVm(TubeController tubeController, IFileService fileService,
        IFileSerializationHandler<Tube> tubeFiles, IDialogService dialogService,
        IFactory<SingleVirtualKeyboardEntryDialogVm> entryDialogFactory,
        IFactory<DirectoryDialogVm> directoryDialogFactory, IRecentFileManager recentFileManager)
    {
        _tubeController = tubeController;
        _fileService = fileService;
        _tubeFiles = tubeFiles;
        _dialogService = dialogService;
        _entryDialogFactory = entryDialogFactory;
        _directoryDialogFactory = directoryDialogFactory;
        _recentFileManager = recentFileManager;
        _fileOperations = new FileOperations(fileService);
        FileFilter = new FileFilterVm(fileService) { ExtensionFilters = ApplicationConstants.TubeFileExtensions };
        // Both the file filter and its directory tree can change the selection, so both feed the
        // same handler.
        FileFilter.PropertyChanged += FileFilterOnPropertyChanged;
        FileFilter.DirectoryFilterVm.PropertyChanged += FileFilterOnPropertyChanged;
    }

    /// <summary>
    /// Defaults to empty; it must be set before OnActivatedAsync, because the first Refresh creates
    /// the Deleted folder from it.
    /// </summary>
    public string LocalProgramsRootDirectoryPath { get; set; } = string.Empty;

    public FileFilterVm FileFilter { get; }

    /// <summary>
    /// Trimming the separator puts the suffix on the folder name instead of making a child folder:
    /// "/data/programs/" gives "/data/programs.deleted".
    /// </summary>
    private string DeletedDirectoryPath => Path.TrimEndingDirectorySeparator(LocalProgramsRootDirectoryPath) + ".deleted";

    private FileBrowserNode? SelectedDirectory => FileFilter.DirectoryFilterVm.SelectedDirectory;

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        // Runs after the base activation and rebuilds the roots, so drives plugged in while the
        // view was hidden are listed.
        Refresh();
    }

    [RelayCommand]
    private void Refresh()
    {
        // Created on every refresh, so the Deleted root exists before anything is deleted and
        // comes back empty after EmptyDeleted removes the whole folder.
        _fileService.CreateDirectory(DeletedDirectoryPath);
        // Roots are ordered programs folder first, then each removable drive labelled "USB " plus
        // its name, then Deleted last.
        var roots = new List<(string Path, string Name)> { (LocalProgramsRootDirectoryPath, FileNames.LocalPrograms) };
        roots.AddRange(_fileService.GetRemovableDrives().Select(d => (d.RootDirectory.FullName, "USB " + d.Name)));
        roots.Add((DeletedDirectoryPath, "Deleted"));
        FileFilter.DirectoryFilterVm.SetRoots(roots);
        FileFilter.RefreshFiles();
    }

    [RelayCommand]
    private async Task NewDirectory()
    {
        var parent = SelectedDirectory;
        // No dialog opens without a selected directory; the null checks below also cover a
        // cancelled name dialog, since AskNameAsync returns null unless Okay.
        var name = parent is null ? null : await AskNameAsync("New Directory", string.Empty);
        if (parent is null || name is null || !await _dialogService.ProceedAsync(_fileOperations.CheckNewDirectory(parent.Path, name)))
            return;

        await RunFileActionAsync(() => _fileService.CreateDirectory(_fileService.CombineToPath(parent.Path, name)));
    }

    [RelayCommand]
    private async Task MoveDirectory()
    {
        var source = SelectedDirectory?.Path;
        var parent = source is null ? null : await AskDirectoryAsync("Move directory to");
        if (source is null || parent is null)
            return;

        // The moved folder keeps its name: moving "/p/a/" into "/p/b" gives "/p/b/a". Without the
        // trim, GetFileName of "/p/a/" would be empty.
        var destination = _fileService.CombineToPath(parent, Path.GetFileName(Path.TrimEndingDirectorySeparator(source)));
        var check = _fileOperations.CheckMoveDirectory(source, destination);
        // A check that reports Unchanged ends the command without asking the user.
        if (check.Unchanged || !await _dialogService.ProceedAsync(check))
            return;

        await RunFileActionAsync(() => Directory.Move(source, destination));
    }

    [RelayCommand]
    private async Task DeleteDirectory()
    {
        var directory = SelectedDirectory?.Path;
        if (directory is null || await _dialogService.ShowMessage("Delete directory",
                "Delete " + _fileService.ShownName(directory) + "?", "Delete", "Cancel", true) == MessageBoxDialogResult.Cancel)
            return;

        await RunFileActionAsync(() =>
        {
            // Inside the programs folder the directory moves to the same relative path under
            // Deleted; elsewhere, such as on a USB drive, it is deleted for good.
            var deleted = DeletedPathFor(directory);
            if (deleted is null)
            {
                Directory.Delete(directory, true);
                return;
            }
            // The parent chain under Deleted is created first, and an earlier deleted copy at the
            // same path is removed, because Directory.Move fails when its destination exists.
            _fileService.CreateDirectory(Path.GetDirectoryName(deleted)!);
            if (Directory.Exists(deleted))
                Directory.Delete(deleted, true);
            Directory.Move(directory, deleted);
        });
    }

    [RelayCommand]
    private async Task EjectDrive()
    {
        await DriveEject.EjectAsync(_fileService, _dialogService, _directoryDialogFactory);
        // Refreshing drops the ejected drive from the roots.
        Refresh();
    }

    /// <summary>Creates an empty part in the selected directory, saves it and loads it.</summary>
    [RelayCommand]
    private async Task NewFile()
    {
        var directory = SelectedDirectory?.Path;
        var name = directory is null ? null : await AskNameAsync("New Part", string.Empty);
        if (directory is null || name is null || !await _dialogService.ProceedAsync(_fileOperations.CheckNewFile(directory, name, Extension, true)))
            return;

        // The path comes from FileOperations with the extension added, so the saved file and the
        // part's FileInfo point at the same file.
        var path = _fileOperations.PathFor(directory, name, Extension);
        var tube = new Tube
        {
            Name = name,
            SchemaVersion = Tube.CurrentSchemaVersion,
            LastModified = DateTime.UtcNow,
            FileInfo = new FileInfo(path)
        };
        // The open part is checked and saved before the new file is written, so its changes are
        // handled before it is replaced.
        await _tubeController.CheckAndSaveTubeAsync();
        // If saving fails, the error has been shown and the new part is not loaded nor added to
        // the recent files.
        if (!await RunFileActionAsync(() => _tubeFiles.SaveAsync(tube, path)))
            return;

        await _tubeController.SetTube(tube);
        // The start loads the most recent part again.
        await _recentFileManager.PushRecentFile(path);
    }

    [RelayCommand]
    private async Task LoadFile()
    {
        var path = FileFilter.SelectedFile?.Path;
        if (path is null)
            return;

        // As in NewFile, the open part is settled before another is read.
        await _tubeController.CheckAndSaveTubeAsync();
        Tube? tube = null;
        // Any exception from loading, not only IO errors, is shown here, and the open part stays;
        // this path does not refresh the tree.
        try
        {
            tube = await _tubeFiles.LoadAsync(path);
        }
        catch (Exception e)
        {
            await _dialogService.ShowMessage("Load failed", _fileService.Problem(e), "Okay", "Cancel", false);
            return;
        }
        // A null result ends the command silently.
        if (tube is null)
            return;

        // The loaded part's FileInfo is set from the path it was read from; the move handling in
        // CopyMoveFile compares against this path.
        tube.FileInfo = new FileInfo(path);
        await _tubeController.SetTube(tube);
        await _recentFileManager.PushRecentFile(path);
    }

    /// <param name="copy">True copies the selected part, false moves it.</param>
    [RelayCommand]
    private async Task CopyMoveFile(bool copy)
    {
        var source = FileFilter.SelectedFile?.Path;
        var directory = source is null ? null : await AskDirectoryAsync(copy ? "Copy part to" : "Move part to");
        if (source is null || directory is null)
            return;

        var destination = _fileService.CombineToPath(directory, Path.GetFileName(source));
        var check = _fileOperations.CheckMoveFile(source, destination, copy, Extension);
        if (check.Unchanged || !await _dialogService.ProceedAsync(check))
            return;

        await RunFileActionAsync(() =>
        {
            // Copy and move both pass true to replace a file already at the destination; the
            // proceed step above is where the user sees that.
            if (copy)
                _fileService.CopyFile(source, destination, true);
            else
                _fileService.MoveFile(source, destination, true);
        });
        // The open part follows its file.
        if (!copy && _tubeController.ActiveState.Tube?.FileInfo?.FullName == source)
            _tubeController.ActiveState.Tube.FileInfo = new FileInfo(destination);
    }

    [RelayCommand]
    private async Task DeleteFile()
    {
        var path = FileFilter.SelectedFile?.Path;
        if (path is null || await _dialogService.ShowMessage("Delete part",
                "Delete " + FileOperations.Shown(new FileInfo(path)) + "?", "Delete", "Cancel", true) == MessageBoxDialogResult.Cancel)
            return;

        await RunFileActionAsync(() =>
        {
            // A part inside the programs folder moves to its relative path under Deleted,
            // replacing an earlier deleted part of the same path; outside it the file is deleted.
            var deleted = DeletedPathFor(path);
            if (deleted is null)
            {
                _fileService.DeleteFile(path);
                return;
            }
            _fileService.CreateDirectory(Path.GetDirectoryName(deleted)!);
            _fileService.MoveFile(path, deleted, true);
        });
    }

    [RelayCommand]
    private async Task EmptyDeleted()
    {
        if (await _dialogService.ShowMessage("Empty deleted", "Remove all deleted parts for good?",
                "Empty", "Cancel", true) == MessageBoxDialogResult.Cancel)
            return;

        // Removes the Deleted folder and all it holds; the Refresh inside RunFileActionAsync
        // recreates it empty.
        await RunFileActionAsync(() => Directory.Delete(DeletedDirectoryPath, true));
    }

    /// <summary>Puts the selected deleted part (or else the selected deleted directory) back where it was.</summary>
    [RelayCommand]
    private async Task Restore()
    {
        // A selected file wins over a selected directory.
        var path = FileFilter.SelectedFile?.Path ?? SelectedDirectory?.Path;
        // Only items inside Deleted can be restored, and never the Deleted root itself.
        if (path is null || !FileNames.IsSameOrInside(path, DeletedDirectoryPath)
                         || Path.TrimEndingDirectorySeparator(path) == DeletedDirectoryPath)
            return;

        var isDirectory = Directory.Exists(path);
        // The original path mirrors the relative path: "/data/programs.deleted/sub/a.tube" becomes
        // "/data/programs/sub/a.tube".
        var original = Path.Combine(LocalProgramsRootDirectoryPath, Path.GetRelativePath(DeletedDirectoryPath, path));
        // The item is built only to hand to CheckRestore.
        var item = new DeletedItem(0, Path.GetFileName(path), isDirectory, original, File.GetLastWriteTime(path), path);
        if (!await _dialogService.ProceedAsync(_fileOperations.CheckRestore(item)))
            return;

        await RunFileActionAsync(() =>
        {
            // The parent is created because the original folder may have been deleted as well. A
            // restored file replaces one now at the original path; a directory move fails if the
            // path exists, and that failure is reported.
            _fileService.CreateDirectory(Path.GetDirectoryName(original)!);
            if (isDirectory)
                Directory.Move(path, original);
            else
                _fileService.MoveFile(path, original, true);
        });
    }

    /// <summary>Where a path in the programs folder goes when deleted; null outside it (deleted for good).</summary>
    private string? DeletedPathFor(string path) =>
        FileNames.IsSameOrInside(path, LocalProgramsRootDirectoryPath)
            ? Path.Combine(DeletedDirectoryPath, Path.GetRelativePath(LocalProgramsRootDirectoryPath, path))
            : null;

    private async Task<string?> AskNameAsync(string title, string name)
    {
        // Both callers start the entry with empty text; the result is trimmed, and null means the
        // dialog was not closed with Okay.
        var dialog = _entryDialogFactory.Create();
        dialog.EntryVm.Title = title;
        dialog.EntryText = name;
        await _dialogService.ShowDialogAsync(dialog);
        return dialog.Result == MessageBoxDialogResult.Okay ? dialog.EntryText.Trim() : null;
    }

    private async Task<string?> AskDirectoryAsync(string title)
    {
        var dialog = _directoryDialogFactory.Create();
        dialog.Title = title;
        // RemovableDisksOnly is cleared so the choice is not limited to removable disks.
        dialog.RemovableDisksOnly = false;
        await _dialogService.ShowDialogAsync(dialog);
        return dialog.Result == MessageBoxDialogResult.Okay ? dialog.SelectedPath : null;
    }

    /// <summary>Runs a file action, shows why it failed if it did, and lists the folders again.</summary>
    private Task<bool> RunFileActionAsync(Action action) => RunFileActionAsync(() =>
    {
        // A synchronous action is wrapped in a task so both overloads share one error and refresh
        // path.
        action();
        return Task.CompletedTask;
    });

    private async Task<bool> RunFileActionAsync(Func<Task> action)
    {
        // Only IOException and UnauthorizedAccessException are caught; any other exception
        // propagates and skips the Refresh.
        var done = true;
        try
        {
            await action();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            done = false;
            await _dialogService.ShowMessage("Error", _fileService.Problem(e), "Okay", "Cancel", false);
        }
        // Refresh runs after success and after a reported failure; the returned flag lets NewFile
        // skip loading a part that was not saved.
        Refresh();
        return done;
    }

    private void FileFilterOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        var directory = SelectedDirectory?.Path;
        IsFileSelected = FileFilter.SelectedFile is not null;
        // IsDirectorySelected stays false when the selected path matches any entry in
        // DirectoryFilterVm.Directories.
        IsDirectorySelected = directory is not null && !FileFilter.DirectoryFilterVm.Directories.Any(d => d.Path == directory);
        // IsDeletedView is true for the Deleted folder and anything inside it.
        IsDeletedView = directory is not null && FileNames.IsSameOrInside(directory, DeletedDirectoryPath);
    }
}
