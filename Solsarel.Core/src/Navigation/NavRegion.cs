using CommunityToolkit.Mvvm.ComponentModel;

namespace Solsarel.Core.Navigation;

/// <summary>
/// One button of a workspace's navigation column, standing for a navigation target.
/// </summary>
public partial class NavRegion : ObservableObject
{
    [ObservableProperty] private bool _selected;
    [ObservableProperty] private bool _visible = true;

    public NavRegion(NavigationTarget target)
    {
        Target = target;
    }

    public NavigationTarget Target { get; }
    public string Icon => Target.Icon;
    public string Label => Target.DisplayName;
}
