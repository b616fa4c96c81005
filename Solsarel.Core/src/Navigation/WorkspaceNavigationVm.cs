using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Solsarel.Core.Navigation;

/// <summary>
/// The workspace menu. NavigationVm follows the shown workspace, found through the resolver.
/// </summary>
public partial class WorkspaceNavigationVm : ViewModelBase
{
    private readonly WorkspaceService _workspaceService;
    private readonly Func<Workspace, NavigationVm?> _navigationVmResolver;

    [ObservableProperty] private NavigationVm? _navigationVm;

    public WorkspaceNavigationVm(WorkspaceService workspaceService, Func<Workspace, NavigationVm?> navigationVmResolver)
    {
        _workspaceService = workspaceService;
        _navigationVmResolver = navigationVmResolver;
        _workspaceService.ActiveWorkspaceChanged += (_, workspace) => NavigationVm = _navigationVmResolver(workspace);
    }

    public IReadOnlyList<Workspace> Workspaces => _workspaceService.Workspaces;

    public event EventHandler<Workspace>? WorkspaceSelected;

    /// <summary>
    /// Placeholder slots and workspaces that are not available do nothing.
    /// </summary>
    [RelayCommand]
    private async Task SelectWorkspace(Workspace workspace)
    {
        if (workspace.NavigationService == null || !workspace.IsAvailable)
            return;

        await _workspaceService.ActivateWorkspaceAsync(workspace);
        WorkspaceSelected?.Invoke(this, workspace);
    }
}
