/*
 * Decides what the main grid's content area shows. It switches between the workspace navigation
 * view and the active target of the current workspace's navigation. When the workspace navigation
 * gets a new NavigationVm, its PropertyChanged subscription moves to that new object. Any property
 * change on that navigation, or selecting a workspace that has a target, shows that target and
 * makes sub-navigation visible. The parameterless constructor builds its own workspace service
 * with a factory that returns null, and attaches no handlers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Navigation;

namespace Solsarel.M50.Desktop.ViewModels;

public partial class MainGridVm : ViewModelBase
{
    [ObservableProperty] private ViewModelBase? _activeContentVm;
    [ObservableProperty] private NavigationVm? _navigationVm;
    [ObservableProperty] private bool _subNavigationVisible;

    private WorkspaceNavigationVm WorkspaceNavigationVm { get; }

    /// <summary>
    /// ActiveContentVm stays null here and no events are attached.
    /// </summary>
    public MainGridVm()
    {
        var service = new WorkspaceService();
        WorkspaceNavigationVm = new WorkspaceNavigationVm(service, _ => null!);
    }

    public MainGridVm(WorkspaceNavigationVm workspaceNavigationVm)
    {
        WorkspaceNavigationVm = workspaceNavigationVm;

        ActiveContentVm = WorkspaceNavigationVm;
        WorkspaceNavigationVm.PropertyChanged += WorkspaceNavigationVmOnPropertyChanged;
        WorkspaceNavigationVm.WorkspaceSelected += WorkspaceNavigationVmOnWorkspaceSelected;
    }

    private void WorkspaceNavigationVmOnPropertyChanged(object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a replaced NavigationVm matters; every other property change is ignored.
        if (e.PropertyName != nameof(WorkspaceNavigationVm.NavigationVm)) return;

        // The old navigation is unhooked before it is replaced, so it can no longer change the
        // content.
        if (NavigationVm is not null)
            NavigationVm.PropertyChanged -= NavigationVmOnPropertyChanged;

        NavigationVm = WorkspaceNavigationVm.NavigationVm;

        if (NavigationVm is not null)
            NavigationVm.PropertyChanged += NavigationVmOnPropertyChanged;
    }

    private void NavigationVmOnPropertyChanged(object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Every property change re-reads the target, and a null target clears the content area.
        ActiveContentVm = NavigationVm?.ActiveNavigationTarget;
        SubNavigationVisible = true;
    }

    private void WorkspaceNavigationVmOnWorkspaceSelected(
        object? sender,
        Workspace workspace)
    {
        // Workspaces that have no target yet keep the current content.
        if (NavigationVm?.ActiveNavigationTarget is null) return;
        ActiveContentVm = NavigationVm.ActiveNavigationTarget;
        SubNavigationVisible = true;
    }

    [RelayCommand]
    private void MenuToggle()
    {
        // Toggles between the two: from workspace navigation to the target, which may be null, and
        // from anything else back to workspace navigation.
        ActiveContentVm = ActiveContentVm == WorkspaceNavigationVm
            ? NavigationVm?.ActiveNavigationTarget
            : WorkspaceNavigationVm;

        // Sub-navigation shows whenever workspace navigation is not displayed, including when the
        // content is null.
        SubNavigationVisible = ActiveContentVm != WorkspaceNavigationVm;
    }
}
