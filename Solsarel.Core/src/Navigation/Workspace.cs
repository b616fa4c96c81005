using CommunityToolkit.Mvvm.ComponentModel;

namespace Solsarel.Core.Navigation;

/// <summary>
/// One entry of the workspace menu with its own navigation. A workspace without a navigation
/// service is an empty placeholder slot. Code inside other Solsarel.Core namespaces must name
/// this class Navigation.Workspace, since Solsarel.Core.Workspace is a namespace.
/// </summary>
public partial class Workspace : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Name))]
    private string _title;

    [ObservableProperty] private string _icon;
    [ObservableProperty] private bool _isAvailable = true;

    public Workspace(NavigationService? navigationService, string title, string icon, string id)
    {
        NavigationService = navigationService;
        _title = title;
        _icon = icon;
        Id = id;
    }

    public NavigationService? NavigationService { get; }

    /// <summary>
    /// The first part of the workspace's URLs, as in "id/target".
    /// </summary>
    public string Id { get; }

    public string Name => Title;
}
