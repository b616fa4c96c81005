using Solsarel.Core.Navigation;

namespace Solsarel.M50.Desktop.Tech;

/// <summary>
/// The Part workspace's navigation: the tabs that show the open part (Viewer, Part, Bends) are
/// hidden and cannot be selected while no part is loaded; Browse and the pump stay.
/// </summary>
public class TubeRequiredNavigationVm : NavigationVm
{
    private static readonly string[] TubeFreeTargets = ["tube-select", "motor-toggle"];
    private readonly TubeController _tubeController;

    public TubeRequiredNavigationVm(NavigationService navigationService, TubeController tubeController)
        : base(navigationService)
    {
        _tubeController = tubeController;
        _tubeController.StateChanged += (_, state) => UpdateRegions(state.Tube != null);
        UpdateRegions(_tubeController.ActiveState.Tube != null);
    }

    protected override Task SelectRegion(NavRegion region)
    {
        return NeedsTube(region) && _tubeController.ActiveState.Tube == null
            ? Task.CompletedTask
            : base.SelectRegion(region);
    }

    private void UpdateRegions(bool hasTube)
    {
        foreach (var region in NavRegions)
        {
            region.Visible = hasTube || !NeedsTube(region);
        }
    }

    private static bool NeedsTube(NavRegion region) => !TubeFreeTargets.Contains(region.Target.Uri);
}
