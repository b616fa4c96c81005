/*
 * Drives the directory-picking dialog. On activation and on Refresh, it hands the removable drive
 * roots, plus "/" when RemovableDisksOnly is false, to its DirectoryFilterVm. It mirrors that
 * tree's selection into a read-only name entry. Okay and Cancel set Result and SelectedPath, then
 * close the dialog.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Gui.Avalonia.Controls;

namespace Solsarel.Gui.Avalonia.Files;

/// <summary>
/// Picks a directory on the removable drives (or anywhere when RemovableDisksOnly is false). With
/// okay, SelectedPath is the selected directory.
/// </summary>
public partial class DirectoryDialogVm : DialogViewModelBase
{
    private readonly IFileService _fileService;

    [ObservableProperty] private string _title = string.Empty;

    public DirectoryDialogVm(IFileService fileService)
    {
        _fileService = fileService;
        DirectoryFilterVm = new DirectoryFilterVm();
        // Every selection change, including the one SetRoots makes, updates the name box.
        DirectoryFilterVm.PropertyChanged += DirectoryFilterVmOnPropertyChanged;
        NameVm = new TitledTextBoxEntryVm { Title = "Directory", IsReadOnly = true };
    }

    public DirectoryFilterVm DirectoryFilterVm { get; }

    /// <summary>
    /// Shows the selected directory.
    /// </summary>
    public TitledTextBoxEntryVm NameVm { get; }

    /// <summary>
    /// Read on each Refresh, so set it before activation for it to affect the first listing.
    /// </summary>
    public bool RemovableDisksOnly { get; set; } = true;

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
        var roots = _fileService.GetRemovableDrives()
            .Select(d => (d.RootDirectory.FullName, "USB " + d.Name)).ToList();
        // The "/" root comes after the drives, so it is the default selection only when no drive
        // root exists.
        if (!RemovableDisksOnly)
            roots.Add(("/", "/"));
        DirectoryFilterVm.SetRoots(roots);
    }

    [RelayCommand]
    private void OkaySelected()
    {
        // Okay with no selected directory still reports Okay, with SelectedPath null.
        SelectedPath = DirectoryFilterVm.SelectedDirectory?.Path;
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

    private void DirectoryFilterVmOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DirectoryFilterVm.SelectedDirectory))
            NameVm.Value = DirectoryFilterVm.SelectedDirectory?.Path;
    }
}
