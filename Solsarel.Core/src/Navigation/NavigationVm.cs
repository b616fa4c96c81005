/*
 * Mirrors one navigation service as a column of regions, built once from its targets at
 * construction. Each ActiveTargetChanged event reselects the matching region and re-announces the
 * shown view model. Selecting a region only asks the service to navigate by Uri, so the highlight
 * moves only when the service raises that event.
 */
using CommunityToolkit.Mvvm.Input;

namespace Solsarel.Core.Navigation;

/// <summary>
/// The navigation column of one workspace: a region per target, the active one selected.
/// </summary>
public partial class NavigationVm : ViewModelBase
{
    private readonly NavigationService _navigationService;
    private readonly List<NavRegion> _navRegions;

    public NavigationVm(NavigationService navigationService)
    {
        _navigationService = navigationService;
        _navRegions = navigationService.NavigationTargets.Select(t => new NavRegion(t)).ToList();
        _navigationService.ActiveTargetChanged += (_, _) =>
        {
            // Reference comparison selects exactly the active target's region; when no target is
            // active, every region is deselected.
            foreach (var region in _navRegions)
                region.Selected = region.Target == _navigationService.ActiveTarget;
            OnPropertyChanged(nameof(ActiveNavigationTarget));
        };
    }

    protected NavigationService NavigationService => _navigationService;

    public IEnumerable<NavRegion> NavRegions => _navRegions;

    public ViewModelBase? ActiveNavigationTarget => _navigationService.ActiveTarget?.ViewModel;

    [RelayCommand]
    protected virtual Task SelectRegion(NavRegion region) => _navigationService.NavigateToUri(region.Target.Uri);
}
