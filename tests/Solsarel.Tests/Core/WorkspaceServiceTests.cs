/*
 * Builds two workspaces, each with its own navigation service, and checks that URLs of the form
 * workspace/target make that workspace's view model active and the other one inactive. A URL whose
 * target is listed in LastNavigatedIgnoredUrls replaces neither the current nor the last URL.
 */
using Solsarel.Core;
using Solsarel.Core.Navigation;

namespace Solsarel.Tests.Core;

public class WorkspaceServiceTests
{
    /// <summary>
    /// Each workspace gets one closable target with the given id plus a "motor-toggle" target; the
    /// view model of the first target is returned so the test can check its IsActive.
    /// </summary>
    private static (Workspace, ViewModelBase) MakeWorkspace(string id, string targetId)
    {
        var vm = new ViewModelBase();
        var navigation = new NavigationService();
        navigation.RegisterNavigationTarget(new NavigationTarget(targetId, targetId, "Icon", vm, canUserClose: true));
        navigation.RegisterNavigationTarget(new NavigationTarget("motor-toggle", "Pump", "Pump", new ViewModelBase()));
        return (new Workspace(navigation, id, "Icon", id), vm);
    }

    [Fact]
    public async Task NavigatingByUrlSwitchesWorkspacesAndKeepsTheLastUrl()
    {
        var (part, partVm) = MakeWorkspace("part", "tube-select");
        var (settings, settingsVm) = MakeWorkspace("settings", "user");
        var service = new WorkspaceService { LastNavigatedIgnoredUrls = ["motor-toggle"] };
        service.RegisterWorkspace(part);
        service.RegisterWorkspace(settings);

        await service.NavigateToUrl("part/tube-select");
        await service.NavigateToUrl("settings/user");
        // motor-toggle is in the ignore list, so both URLs stay at settings/user.
        await service.NavigateToUrl("settings/motor-toggle");

        Assert.Equal("settings/user", service.GetCurrentUrl());
        Assert.Equal("settings/user", service.GetLastUrl());
        Assert.True(settingsVm.IsActive);
        // Moving to the settings workspace made the part workspace's view model inactive.
        Assert.False(partVm.IsActive);
    }
}
