namespace Solsarel.Core.Navigation;

/// <summary>
/// Holds the workspaces and which one is shown, and records the URL of what the user sees so the
/// program can come back to it after a restart. Leaving a workspace deactivates its targets;
/// coming back activates the target it was left on.
/// </summary>
public class WorkspaceService : IUrlNavigationService
{
    private readonly List<Workspace> _workspaces = [];
    private string _lastUrl = string.Empty;

    public IReadOnlyList<Workspace> Workspaces => _workspaces;

    public Workspace? ActiveWorkspace { get; private set; }

    /// <summary>
    /// URLs never recorded as the last one. An entry without a slash names a target in any
    /// workspace.
    /// </summary>
    public string[] LastNavigatedIgnoredUrls { get; set; } = [];

    public event EventHandler<Workspace>? ActiveWorkspaceChanged;

    /// <summary>
    /// A workspace may be registered more than once, as the placeholder slots are.
    /// </summary>
    public void RegisterWorkspace(Workspace workspace)
    {
        if (workspace.NavigationService != null && !_workspaces.Contains(workspace))
            workspace.NavigationService.ActiveTargetChanged += (_, _) =>
            {
                if (ActiveWorkspace == workspace)
                    RecordUrl();
            };
        _workspaces.Add(workspace);
    }

    /// <summary>
    /// Shows the workspace, on the given target or else on the target it was left on (its first
    /// target the first time). A target id the workspace does not have counts as none.
    /// </summary>
    public async Task ActivateWorkspaceAsync(Workspace workspace, string? targetUri = null)
    {
        var navigation = workspace.NavigationService;
        if (navigation == null)
            return;

        if (ActiveWorkspace != workspace)
        {
            if (ActiveWorkspace?.NavigationService is { } previous)
                await previous.DeactivateAll();
            ActiveWorkspace = workspace;
            ActiveWorkspaceChanged?.Invoke(this, workspace);
        }

        if (targetUri != null && navigation.NavigationTargets.Any(t => t.Uri == targetUri))
            await navigation.NavigateToUri(targetUri);
        else if (navigation.ActiveTarget == null)
            await navigation.ActivatePreviousTargetOrDefault();

        RecordUrl();
    }

    /// <summary>
    /// A URL whose workspace is unknown is ignored.
    /// </summary>
    public async Task NavigateToUrl(string url)
    {
        var parts = url.Split('/', 2);
        var workspace = _workspaces.FirstOrDefault(w => w.Id == parts[0] && w.NavigationService != null);
        if (workspace == null)
            return;

        await ActivateWorkspaceAsync(workspace, parts.Length > 1 ? parts[1] : null);
    }

    public string GetCurrentUrl()
    {
        var target = ActiveWorkspace?.NavigationService?.ActiveTarget;
        return target == null ? string.Empty : $"{ActiveWorkspace!.Id}/{target.Uri}";
    }

    public string GetLastUrl() => _lastUrl;

    private void RecordUrl()
    {
        var url = GetCurrentUrl();
        if (url.Length == 0 || LastNavigatedIgnoredUrls.Any(ignored => url == ignored || url.EndsWith("/" + ignored)))
            return;
        _lastUrl = url;
    }
}
