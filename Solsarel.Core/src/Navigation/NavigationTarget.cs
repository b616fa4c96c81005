namespace Solsarel.Core.Navigation;

/// <summary>
/// A place in a workspace's navigation, shown by its view model. A target that is not
/// navigable is an action: navigating to it runs its view model once and stays where it was.
/// </summary>
public class NavigationTarget
{
    public NavigationTarget(string id, string displayName, string icon, ViewModelBase userControlId, bool canUserClose = false)
    {
        Uri = id;
        DisplayName = displayName;
        Icon = icon;
        ViewModel = userControlId;
        IsNavigable = canUserClose;
    }

    public string Uri { get; }
    public string DisplayName { get; }
    public string Icon { get; }
    public ViewModelBase? ViewModel { get; }
    public bool IsNavigable { get; }
    public bool IsActive { get; set; }
}
