/*
 * Builds the app's workspaces, each with its own NavigationService whose targets are view models
 * resolved from the service provider, and pairs each workspace with a NavigationVm over that
 * service. On the deployed target it writes a UI-ready sentinel file the first time the main
 * window loads. The nested StartupHandlers class works through its OwnerApp and reads the App's
 * shared _serviceProvider, _applicationSettings, _endpoint and _logger. ConnectCs9010Async applies
 * stored settings and a gain map to Cs9010Service and waits for it to connect.
 * RunStartupNavigationAsync reopens the last tube, goes to the configured start page and then
 * checks for updates, and ShowFatalErrorDialogAsync reports a startup exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Avalonia.Threading;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Core.DependencyInjection;
using Solsarel.Core.Files;
using Solsarel.Core.Navigation;
using Solsarel.Core.Updates;
using Solsarel.Core.Updates.Maintenance;
using Solsarel.Data;
using Solsarel.Industrial.Bus.Drivers;
using Solsarel.Gui.Avalonia.SingleWindowApplication;
using Solsarel.M50.Desktop.Configuration;
using Solsarel.M50.Desktop.Machine;
using Solsarel.M50.Desktop.Tech;
using Solsarel.M50.Desktop.ViewModels;
using Solsarel.M50.Desktop.ViewModels.Bender;
using Solsarel.M50.Desktop.ViewModels.Dialogs;


namespace Solsarel.M50.Desktop;

public partial class App : Application
{
    private readonly ITypeFinder _scopedTypeFinder = new ScopedTypeFinder();
    private readonly DbDataProviderManager _dbDataProviderManager = new();
    /// <summary>
    /// Maps each workspace to the NavigationVm built over that workspace's own navigation service.
    /// </summary>
    private readonly Dictionary<Workspace, NavigationVm> _workspaceNavVmResolverMap = new();

    // Factory methods for creating lifetime-scoped Workspaces with unique navigation stacks
    private Workspace CreateParametersWorkspace(IServiceProvider serviceProvider)
    {
        // A new NavigationService per call gives this workspace its own navigation stack, separate
        // from every other workspace.
        var navigationService = new NavigationService();
        // The Library workspace registers the same route id too; the two registrations sit in
        // separate navigation services, so they do not collide.
        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "dieset-stock-params-edit", "Params", "WrenchCog",
            serviceProvider.GetRequiredService<DieSetStockParametersManagementVm>(), showInBreadcrumb: true));

        var workspace = new Workspace(navigationService, "Parameters", "WrenchCog", "parametersData");
        // The NavigationVm wraps the same navigation service the workspace uses, so it drives only
        // this workspace's targets.
        RegisterWorkspaceNavigationVm(workspace, new NavigationVm(navigationService));
        return workspace;
    }

    private Workspace CreateTechDataWorkspace(IServiceProvider serviceProvider)
    {
        var navigationService = new NavigationService();
        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "dieset-entry", "Die Sets", "Wrench",
            serviceProvider.GetRequiredService<DieSetManagementVm>(), showInBreadcrumb: true));
        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "material-entry", "Materials", "Layers",
            serviceProvider.GetRequiredService<MaterialManagementVm>(), showInBreadcrumb: true));
        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "profile-entry", "Profiles", "CircleBox",
            serviceProvider.GetRequiredService<MaterialProfileManagementVm>(), showInBreadcrumb: true));
        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "dieset-stock-params-edit", "Params", "WrenchCog",
            serviceProvider.GetRequiredService<DieSetStockParametersManagementVm>(), showInBreadcrumb: true));
        navigationService.RegisterNavigationTarget(new NavigationTarget(
                "user-data-exchange", "Exchange", "ArrowLeftRightBold",
                serviceProvider.GetRequiredService<DataExchangeVm>(), showInBreadcrumb: true));

        var workspace = new Workspace(navigationService, "Library", "Database", "library");
        RegisterWorkspaceNavigationVm(workspace, new NavigationVm(navigationService));
        return workspace;
    }

    private Workspace CreateSettingsModeWorkspace(IServiceProvider serviceProvider)
    {
        var navigationService = new NavigationService();

        // Configure network settings security mode
        var networkSettingsVm = serviceProvider.GetRequiredService<NetworkSettingsVm>();
        // The resolved instance is kept in a variable and registered below, so the RequiresSudo
        // flag set here is on the same object the Network target shows.
        networkSettingsVm.RequiresSudo = IsRaspberryPi();

        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "user-settings", "User", "Account",
            serviceProvider.GetRequiredService<UserConfigVm>(), showInBreadcrumb: true));
        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "network", "Network", "Wifi",
            networkSettingsVm, showInBreadcrumb: true));

        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "spindle-encoder-settings", "Spindle", "AngleAcute",
            serviceProvider.GetRequiredService<Solsarel.M50.Desktop.Configuration.SpindleEncoderSettingsVm>(), showInBreadcrumb: true));

        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "pump-settings", "Pump", "Pump",
            serviceProvider.GetRequiredService<Solsarel.M50.Desktop.Configuration.PumpSettingsVm>(), showInBreadcrumb: true));

        navigationService.RegisterNavigationTarget(new NavigationTarget(
                "tuning", "Tuning", "ChartBellCurveCumulative",
                serviceProvider.GetRequiredService<Cs9010TuningVm>(), showInBreadcrumb: true));
        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "about", "About", "InformationOutline",
            serviceProvider.GetRequiredService<AboutVm>(), showInBreadcrumb: true));
        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "oss", "OSS", "OpenSourceInitiative",
            serviceProvider.GetRequiredService<OpenSourceVm>(), showInBreadcrumb: true));

        // The Machine workspace passes "settings" as its fourth argument, as the E-Labels
        // workspace below also does.
        var settingsWorkspace = new Workspace(navigationService, "Machine", "Cog", "settings");
        RegisterWorkspaceNavigationVm(settingsWorkspace, new NavigationVm(navigationService));
        return settingsWorkspace;
    }
    
    private Workspace CreateELabelWorkspace(IServiceProvider serviceProvider)
    {
        var navigationService = new NavigationService();

        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "fcc", "FCC", "Fcc",
            serviceProvider.GetRequiredService<FccComplianceLabelVm>(), showInBreadcrumb: true));

        // Despite the variable name, this is the E-Labels workspace; it shares the fourth argument
        // "settings" with the Machine workspace.
        var settingsWorkspace = new Workspace(navigationService, "E-Labels", "LabelMultiple", "settings");
        RegisterWorkspaceNavigationVm(settingsWorkspace, new NavigationVm(navigationService));
        return settingsWorkspace;
    }
    
    private Workspace CreateShutdownWorkspace(IServiceProvider serviceProvider)
    {
        var navigationService = new NavigationService();
        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "shutdown", "Power", "PowerSettings",
            serviceProvider.GetRequiredService<ProgramShutdownVm>(), showInBreadcrumb: true));

        var shutdownWorkspace = new Workspace(navigationService, "Power", "PowerSettings", "shutdown");
        RegisterWorkspaceNavigationVm(shutdownWorkspace, new NavigationVm(navigationService));
        return shutdownWorkspace;
    }

    // -----------------------------------------------------------------
    // UI-READY SENTINEL
    //
    // Once the main window has loaded on the deployed target, the
    // /run/m50-ui/ready file is created through the privileged command
    // runner as the positive signal that the desktop app finished
    // cold-start. Other targets do nothing.
    // -----------------------------------------------------------------
    private void HookM50UiReadySentinel(Window mainWindow)
    {
        // Not the deployed target: no sentinel infrastructure.
        if (!IsDeployedTarget()) return;

        // Idempotent guard — the sentinel is written on the first Loaded only.
        bool sentinelWritten = false;
        // The handler stays attached to the window, and the captured flag turns every later Loaded
        // event into a no-op.
        mainWindow.Loaded += (_, _) =>
        {
            if (sentinelWritten) return;
            // The flag is set before the background task starts, so a second Loaded raised while
            // the commands are still running cannot start a second pair.
            sentinelWritten = true;

            // Runs off the UI thread and is not awaited, so window loading never waits on the
            // commands; every exception is caught inside and logged.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Both commands run through the privileged command runner:
                    //   install -d -m 0755 /run/m50-ui
                    //   touch /run/m50-ui/ready
                    var runner = _serviceProvider!
                        .GetRequiredService<IPrivilegedCommandRunner>();

                    // The directory is created first; if that fails, the touch is skipped, so the
                    // ready file is never written into a missing directory.
                    var mkRes = await runner.RunAsync("install -d -m 0755 /run/m50-ui");
                    if (!mkRes.Succeeded)
                    {
                        _logger?.LogWarning(
                            "Failed to create /run/m50-ui (exit={Exit}): {Stderr}",
                            mkRes.ExitCode, mkRes.StdErr);
                        return;
                    }

                    // A failed touch is only logged, and because sentinelWritten is already true,
                    // later Loaded events do not retry.
                    var touchRes = await runner.RunAsync("touch /run/m50-ui/ready");
                    if (!touchRes.Succeeded)
                        _logger?.LogWarning(
                            "Failed to write /run/m50-ui/ready (exit={Exit}): {Stderr}",
                            touchRes.ExitCode, touchRes.StdErr);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Error writing /run/m50-ui/ready");
                }
            });
        };
    }

    /// <summary>
    /// Both conditions must hold: the OS architecture is Arm64, and the application base directory
    /// begins with the install prefix. Any other platform or location returns false.
    /// </summary>
    private static bool IsDeployedTarget()
    {
        var arch = RuntimeInformation.OSArchitecture;
        var baseDir = AppContext.BaseDirectory.TrimEnd('/');
        return arch == Architecture.Arm64 &&
               baseDir.StartsWith("/usr/lib/m50-ui", StringComparison.Ordinal);
    }

    private sealed partial class StartupHandlers
    {
        /// <summary>
        /// The creator assigns these fields; OwnerApp must be set before any handler runs, and
        /// fatalErrorException and the window VM before ShowFatalErrorDialogAsync.
        /// </summary>
        public App OwnerApp = null!;
        public Exception fatalErrorException = null!;
        public SingleWindowApplicationMainWindowVm singleWindowApplicationMainWindowVm = null!;

        /// <summary>
        /// Its signature matches the lifetime's exit event; the handler only logs.
        /// </summary>
        internal void OnLifetimeExit(object sender, ControlledApplicationLifetimeExitEventArgs e)
        {
            // Log application shutdown event
            OwnerApp._logger.LogInformation("Application lifetime exit event fired");
        }

        internal async Task ConnectCs9010Async()
        {
            var cs9010Service = OwnerApp._serviceProvider.GetRequiredService<Cs9010Service>();
            var userConfig = OwnerApp._applicationSettings.Get<UserConfig>();
            var pumpSettings = OwnerApp._applicationSettings.Get<PumpSettings>();
            var spindleSettings = OwnerApp._applicationSettings.Get<SpindleEncoderSettings>();

            // Brightness is applied from the stored percentage before connecting, so the display
            // follows the user setting even if the connection fails later.
            OwnerApp._serviceProvider.GetRequiredService<LinuxLcdBrightnessController>()
                    .SetBrightness(userConfig.LcdBrightnessPercentage);

            // The identity query passed here returns every stored gain map.
            var gainMaps = await OwnerApp._serviceProvider
                                         .GetRequiredService<IRepository<SingleAxisCylinderGainMap>>()
                                         .GetAllAsync(query => query);

            // Matches the configured name without regard to case, for example "LARGE" finds a map
            // named "large"; if nothing matches or the name is empty, the first map is used.
            // First() throws InvalidOperationException when the repository holds no maps, which
            // ends the connect.
            var gainMap = gainMaps.FirstOrDefault(x =>
                              string.Equals(x.MapName, userConfig.CylinderSizeMap, StringComparison.OrdinalIgnoreCase))
                          ?? gainMaps.First();

            // The fallback is saved only when no name was stored; a non-empty name that matched
            // nothing keeps its value, and only this run uses the first map. A failed save is
            // logged, and the connect goes on.
            if (string.IsNullOrEmpty(userConfig.CylinderSizeMap))
            {
                userConfig.CylinderSizeMap = gainMap.MapName;
                try
                {
                    await OwnerApp._applicationSettings.SaveSettingsAsync();
                }
                catch (Exception ex)
                {
                    OwnerApp._logger.LogError(ex, "Failed to save application settings after setting cylinder size map");
                }
            }

            cs9010Service.AssignGainMap(gainMap);

            // A zero or negative angle is replaced with 100 in memory; this method does not save
            // the change.
            if (userConfig.LockRequiredAngle <= 0d)
                userConfig.LockRequiredAngle = 100d;

            // Pump and spindle settings are handed to the service before the endpoint connects.
            cs9010Service.AssignPumpSettings(pumpSettings);
            cs9010Service.AssignSpindleEncoderSettings(spindleSettings);

            // If _endpoint is null, the log shows no type name, and ConnectAsync below throws
            // NullReferenceException, which the catch logs and rethrows.
            OwnerApp._logger.LogInformation("Connecting to CS9010 endpoint: {EndpointType}",
                OwnerApp._endpoint?.GetType().Name);

            var connectStopwatch = Stopwatch.StartNew();
            try
            {
                await OwnerApp._endpoint.ConnectAsync(1000);
                connectStopwatch.Stop();
                OwnerApp._logger.LogInformation("CS9010 endpoint connected in {ElapsedMs}ms",
                    connectStopwatch.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                connectStopwatch.Stop();
                OwnerApp._logger.LogError(ex, "CS9010 endpoint ConnectAsync failed after {ElapsedMs}ms",
                    connectStopwatch.ElapsedMilliseconds);
                // A bare rethrow keeps the original stack, so the caller sees the connect failure
                // itself.
                throw;
            }

            // Returning from ConnectAsync does not by itself mean the service reports Connected;
            // this polls every 10 ms with no timeout, so the method returns only once that state
            // is reached.
            while (cs9010Service.ConnectionState != Cs9010ConnectionState.Connected)
                await Task.Delay(10);
        }

        internal async Task RunStartupNavigationAsync()
        {
            string navUrl;
            var userConfig = OwnerApp._applicationSettings.Get<UserConfig>();
            var tubeController = OwnerApp._serviceProvider.GetRequiredService<TubeController>();
            var tubeSerializer = OwnerApp._serviceProvider.GetRequiredService<IFileSerializationHandler<Tube>>();
            var recentFileManager = OwnerApp._serviceProvider.GetRequiredService<IRecentFileManager>();

            Tube? lastTube = null;
            // An empty or whitespace path skips loading, and startup continues with no tube.
            var lastTubePath = recentFileManager.GetMostRecentFile();
            if (!string.IsNullOrWhiteSpace(lastTubePath))
            {
                try
                {
                    // The FileInfo records where the tube came from; a null result leaves lastTube
                    // null, and no tube is set.
                    lastTube = await tubeSerializer.LoadAsync(lastTubePath);
                    if (lastTube != null)
                        lastTube.FileInfo = new FileInfo(lastTubePath);
                }
                catch (Exception ex)
                {
                    // A load failure is not fatal; startup continues as if there were no recent
                    // file.
                    lastTube = null;
                    OwnerApp._logger?.LogWarning(ex, "Failed to load last tube from path: {TubePath}", lastTubePath);
                }
            }

            // The tube is set before the switch, so "Part" and "Last" see it in ActiveState.
            if (lastTube != null)
                await tubeController.SetTube(lastTube);

            // Chooses the start URL. "Part" goes to details or select, depending on whether a tube
            // is active. "Single Bend" goes to manual mode. "Last" reuses the stored URL. Any
            // other value, null included, gives an empty URL and no navigation.
            switch (userConfig.SelectedNavigationTarget)
            {
                case "Part":
                    navUrl = tubeController.ActiveState.Tube != null
                        ? "part/tube-details"
                        : "part/tube-select";
                    break;
                case "Single Bend":
                    navUrl = "single/manual-mode";
                    break;
                case "Last":
                    navUrl = userConfig.LastNavigatedTargetUrl;
                    // Example: a stored "part/tube-details" with no active tube becomes
                    // "part/tube-select", so a part page is never opened without a tube.
                    if (!string.IsNullOrEmpty(navUrl)
                        && navUrl.StartsWith("part", StringComparison.OrdinalIgnoreCase)
                        && tubeController.ActiveState.Tube == null)
                    {
                        navUrl = "part/tube-select";
                    }
                    break;
                default:
                    navUrl = string.Empty;
                    break;
            }

            if (!string.IsNullOrEmpty(navUrl))
            {
                var navigator = OwnerApp._serviceProvider.GetRequiredService<IUrlNavigationService>();
                // Navigation is skipped when the current URL contains "about" in any case, so an
                // open About page is left in place.
                if (!navigator.GetCurrentUrl().Contains("about", StringComparison.OrdinalIgnoreCase))
                {
                    // Navigation runs on the UI thread, and this awaits the inner task.
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        await navigator.NavigateToUrl(navUrl);
                    });
                }
            }

            // The changelog preview is checked first; if both preview flags are set, only the
            // changelog dialog appears. Returning here also skips the whole update check below.
            if (OwnerApp._previewChangelogMode)
            {
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    var dialogFactory = OwnerApp._serviceProvider.GetRequiredService<IFactory<ApplicationUpdateDialogVm>>();
                    var dialogService = OwnerApp._serviceProvider.GetRequiredService<IDialogService>();
                    var dialogVm = dialogFactory.Create();
                    // This description is built from the running version and its changelog; the
                    // hash is empty and the size is zero, because no file stands behind it.
                    dialogVm.UpdateDescription = new UpdateDescription
                    {
                        ApplicationId = "preview",
                        Version = OwnerApp._applicationVersionInfo.ApplicationVersion,
                        FileName = "preview",
                        Description = OwnerApp._applicationVersionInfo.ChangeLog,
                        SHA256 = string.Empty,
                        Size = 0L
                    };
                    await dialogService.ShowDialogAsync(dialogVm);
                });
                return;
            }

            if (OwnerApp._previewSystemUpdateMode)
            {
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    var dialogFactory = OwnerApp._serviceProvider.GetRequiredService<IFactory<SystemUpdateDialogVm>>();
                    var dialogService = OwnerApp._serviceProvider.GetRequiredService<IDialogService>();
                    var dialogVm = dialogFactory.Create();
                    // The preview dialog is shown without a Plan, unlike the real flow below.
                    dialogVm.PreviewMode = true;
                    await dialogService.ShowDialogAsync(dialogVm);
                });
                return;
            }

            // The update check runs in the background and is not awaited, so this method returns
            // once navigation is done; any error inside is only logged.
            _ = Task.Run(async () =>
            {
                try
                {
                    var updateManager = OwnerApp._serviceProvider.GetRequiredService<IUpdateManager>();
                    // GetService may return null, so the firmware wait runs only when the service
                    // is registered and on the deployed target.
                    var firmwareUpdateService = OwnerApp._serviceProvider.GetService<IFirmwareUpdateService>();

                    if (firmwareUpdateService != null && IsDeployedTarget())
                    {
                        try
                        {
                            // Waits up to 30 seconds for firmware readiness; on timeout, the
                            // update planning below goes ahead anyway.
                            using var readyCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                            await firmwareUpdateService.WaitForReadyAsync(readyCts.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            OwnerApp._logger?.LogWarning(
                                "Firmware did not reach Ready within 30s; proceeding to System Update pre-flight anyway (will return Empty plan if not Ready)");
                        }
                    }

                    var plan = await updateManager.PlanSystemUpdateAsync(CancellationToken.None);
                    // A pending system update shows its dialog and returns, so on that start
                    // kernel cleanup and the app update check are both skipped.
                    if (plan.HasWork)
                    {
                        await Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            var dialogService = OwnerApp._serviceProvider.GetRequiredService<IDialogService>();
                            var dialogVm = OwnerApp._serviceProvider
                                                  .GetRequiredService<IFactory<SystemUpdateDialogVm>>()
                                                  .Create();
                            dialogVm.Plan = plan;
                            await dialogService.ShowDialogAsync(dialogVm);
                        });
                        return;
                    }

                    // Kernel cleanup runs only on the deployed target and only when no system
                    // update is pending; a failure is logged and the app check continues.
                    if (IsDeployedTarget())
                    {
                        try
                        {
                            await OwnerApp._serviceProvider
                                          .GetRequiredService<KernelCleanupService>()
                                          .RunAsync(CancellationToken.None);
                        }
                        catch (Exception ex)
                        {
                            OwnerApp._logger?.LogWarning(ex, "Kernel cleanup invocation failed (non-fatal)");
                        }
                    }

                    // When CanProcessUpdate returns false, the check stops before contacting the
                    // update source.
                    if (!updateManager.CanProcessUpdate())
                    {
                        OwnerApp._logger?.LogDebug("Skipping app update check - CanProcessUpdate returned false");
                        return;
                    }

                    var update = await updateManager.CheckForUpdates();
                    // A null result means no app update; nothing is shown.
                    if (update != null)
                    {
                        await Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            var dialogService = OwnerApp._serviceProvider.GetRequiredService<IDialogService>();
                            var dialogVm = OwnerApp._serviceProvider
                                                  .GetRequiredService<IFactory<ApplicationUpdateDialogVm>>()
                                                  .Create();
                            dialogVm.UpdateDescription = update;
                            await dialogService.ShowDialogAsync(dialogVm);
                        });
                    }
                }
                catch (Exception ex)
                {
                    OwnerApp._logger?.LogWarning(ex, "Error in automatic update check");
                }
            });
        }

        internal async Task ShowFatalErrorDialogAsync()
        {
            // Shows the startup exception's message in a box with its cancel button hidden.
            await singleWindowApplicationMainWindowVm.ShowDialog(new MessageBoxDialogVm()
            {
                Title = "The application failed to start",
                Message = fatalErrorException.Message,
                CancelVisible = false
            });
        }
    }
}
