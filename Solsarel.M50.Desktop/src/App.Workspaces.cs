/*
 * Builds the application's workspaces and signals when the main window has loaded. Each factory
 * resolves view models from the service provider and registers them as navigation targets on a
 * NavigationService it creates itself. It then wraps that service in a Workspace built from three
 * strings, which across the factories follow the pattern title, icon key, id. Finally it hands the
 * workspace and a navigation view model to RegisterWorkspaceNavigationVm. The clock workspace is
 * the only one whose title, icon and availability change after creation; MachineClock events drive
 * those changes, and the updates are posted to the UI thread. A separate hook on the main window
 * writes a ready marker through the privileged command runner after the first Loaded event, but
 * only for a deployed ARM64 install.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Solsarel.Core;
using Solsarel.Core.DependencyInjection;
using Solsarel.Core.Files;
using Solsarel.Core.Navigation;
using Solsarel.Core.Updates;
using Solsarel.Core.Updates.Maintenance;
using Solsarel.Data;
using Solsarel.M50.Desktop.Tech;
using Solsarel.M50.Desktop.ViewModels;
using Solsarel.M50.Desktop.Configuration;
using Solsarel.M50.Desktop.ViewModels.Bender;

namespace Solsarel.M50.Desktop;

public partial class App : Application
{
    private readonly ITypeFinder _scopedTypeFinder = new ScopedTypeFinder();
    private readonly DbDataProviderManager _dbDataProviderManager = new ();
    /// <summary>
    /// Starts empty for each App instance and is keyed by the Workspace object itself.
    /// </summary>
    private readonly Dictionary<Workspace, NavigationVm> _workspaceNavVmResolverMap = [];

    /// <summary>
    /// Builds the part workspace with the tabs Browse, Viewer, Part, Bends and Pump, in that order.
    /// It is the only factory here that pairs its workspace with a TubeRequiredNavigationVm, which
    /// also receives the TubeController, instead of a plain NavigationVm.
    /// </summary>
    private Workspace CreateAutoModeWorkspace(IServiceProvider serviceProvider)
    {
        var fileSystemPathProvider = serviceProvider.GetRequiredService<IFileSystemPathProvider>();
        var tubeSelectViewModel = serviceProvider.GetRequiredService<TubeSelectVm>();
        var tubeController = serviceProvider.GetRequiredService<TubeController>();
        // The tube select view model gets the path of the "programs" directory from the path
        // provider before it is registered, so its root is already set when the target exists.
        tubeSelectViewModel.LocalProgramsRootDirectoryPath = fileSystemPathProvider.GetDirectory("programs").Path;
        
        // Each factory creates its own NavigationService, so the same target id can appear in
        // several workspaces, for example "machine-io" in Diagnostics and Testing.
        NavigationService nav = new NavigationService();

        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "tube-select",
            displayName: "Browse",
            icon: "File",
            userControlId: tubeSelectViewModel,
            canUserClose: true));

        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "tube-view",
            displayName: "Viewer",
            icon: "Eye",
            userControlId: serviceProvider.GetRequiredService<PartVisualizerVm>(),
            canUserClose: true));

        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "tube-details",
            displayName: "Part",
            icon: "PlaylistEdit",
            userControlId: serviceProvider.GetRequiredService<TubeSummaryVm>(),
            canUserClose: true));

        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "tube-bends",
            displayName: "Bends",
            icon: "Part",
            userControlId: serviceProvider.GetRequiredService<TubeBendsVm>(),
            canUserClose: true));

        // The Pump target is the only one in this file registered with canUserClose set to false.
        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "motor-toggle",
            displayName: "Pump",
            icon: "Pump",
            userControlId: serviceProvider.GetRequiredService<MotorToggleVm>(),
            canUserClose: false));

        Workspace result = new Workspace(nav, "Part", "Part", "part");

        // The tube controller is passed in alongside the navigation service, which ties this
        // workspace's navigation view model to the tube state.
        RegisterWorkspaceNavigationVm(result, new TubeRequiredNavigationVm(nav, tubeController));

        return result;
    }

    /// <summary>
    /// Builds a single-tab clock workspace that starts hidden with an empty title and icon and only
    /// shows itself when MachineClock reports a wrong time.
    /// </summary>
    private Workspace CreateClockWorkspace(IServiceProvider serviceProvider)
    {
        var machineClock = serviceProvider.GetRequiredService<MachineClock>();
        NavigationService nav = new NavigationService();
        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "clock",
            displayName: "Clock",
            icon: "Alert",
            userControlId: serviceProvider.GetRequiredService<ClockVm>(),
            canUserClose: true));

        // Availability starts false and is only updated from Changed events; the clock's state is
        // not read here at creation.
        var result = new Workspace(nav, string.Empty, string.Empty, "clock")
        {
            IsAvailable = false
        };

        // The lambda captures both the workspace and the clock, so each event reads IsWrong at the
        // moment it fires, not at subscription time.
        machineClock.Changed += (_, _) =>
        {
            // The three assignments are posted to the Avalonia UI thread, so the workspace
            // properties are set there whichever thread raises Changed.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // With IsWrong true the workspace gets the title "Clock not set" and the icon
                // "Alert" and becomes available. With IsWrong false both strings become empty and
                // it is hidden again.
                result.Title = machineClock.IsWrong ? "Clock not set" : string.Empty;
                result.Icon = machineClock.IsWrong ? "Alert" : string.Empty;
                result.IsAvailable = machineClock.IsWrong;
            });
        };

        RegisterWorkspaceNavigationVm(result, new NavigationVm(nav));

        return result;
    }

    /// <summary>
    /// Builds a one-tab workspace holding the calculator view model.
    /// </summary>
    private Workspace CreateCalculatorWorkspace(IServiceProvider serviceProvider)
    {
        var calculatorVm = serviceProvider.GetRequiredService<CalculatorVm>();
        NavigationService nav = new NavigationService();
        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "calculator",
            displayName: "Calculator",
            icon: "Calculator",
            userControlId: calculatorVm,
            canUserClose: true));

        Workspace result = new Workspace(nav, "Calculator", "Calculator", "calculator");

        RegisterWorkspaceNavigationVm(result, new NavigationVm(nav));
        
        return result;
    }

    /// <summary>
    /// Builds the diagnostics workspace with IO, Packets and Com tabs, plus an Updates tab only in
    /// debug app-updates mode.
    /// </summary>
    private Workspace CreateDiagnosticsModeWorkspace(IServiceProvider serviceProvider)
    {
        var busDiagnosticsVm = serviceProvider.GetRequiredService<BusDiagnosticsVm>();
        var machineIoDiagnosticsVm = serviceProvider.GetRequiredService<MachineIoDiagnosticsVm>();
        // UpdateDebugVm is requested from the container before the mode flag is checked, so it is
        // resolved in both modes even when no tab is registered for it.
        var updateDebugVm = serviceProvider.GetRequiredService<UpdateDebugVm>();
        var packetDiagnosticsVm = serviceProvider.GetRequiredService<PacketDiagnosticsVm>();
        NavigationService nav = new NavigationService();

        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "machine-io",
            displayName: "IO",
            icon: "ElectricSwitch",
            userControlId: machineIoDiagnosticsVm,
            canUserClose: true));

        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "packet-diagnostics",
            displayName: "Packets",
            icon: "SerialPort",
            userControlId: packetDiagnosticsVm,
            canUserClose: true));

        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "communication-diagnostics",
            displayName: "Com",
            icon: "Lan",
            userControlId: busDiagnosticsVm,
            canUserClose: true));

        // When _debugAppUpdatesMode is false the workspace has exactly three targets; when true,
        // Updates is added as the fourth and last.
        if (_debugAppUpdatesMode)
        {
            nav.RegisterNavigationTarget(new NavigationTarget(
                id: "update-debug",
                displayName: "Updates",
                icon: "Refresh",
                userControlId: updateDebugVm,
                canUserClose: true));
        }

        Workspace result = new Workspace(nav, "Diagnostics", "Stethoscope", "diagnostics");

        RegisterWorkspaceNavigationVm(result, new NavigationVm(nav));

        return result;
    }

    /// <summary>
    /// Builds the testing workspace with Tests first, then the same IO and Com targets and view
    /// model types that the diagnostics workspace uses.
    /// </summary>
    private Workspace CreateTestingModeWorkspace(IServiceProvider serviceProvider)
    {
        var busDiagnosticsVm = serviceProvider.GetRequiredService<BusDiagnosticsVm>();
        var machineIoDiagnosticsVm = serviceProvider.GetRequiredService<MachineIoDiagnosticsVm>();
        var machineEmiTestingVm = serviceProvider.GetRequiredService<MachineEmiTestingVm>();
        NavigationService nav = new NavigationService();

        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "emi-testing",
            displayName: "Tests",
            icon: "Radio",
            userControlId: machineEmiTestingVm,
            canUserClose: true));

        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "machine-io",
            displayName: "IO",
            icon: "ElectricSwitch",
            userControlId: machineIoDiagnosticsVm,
            canUserClose: true));

        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "communication-diagnostics",
            displayName: "Com",
            icon: "Lan",
            userControlId: busDiagnosticsVm,
            canUserClose: true));

        // Whether the IO and Com tabs here share view model instances with the diagnostics
        // workspace depends on how those types are registered with the container.
        Workspace result = new Workspace(nav, "Testing", "Radio", "testing");

        RegisterWorkspaceNavigationVm(result, new NavigationVm(nav));

        return result;
    }

    /// <summary>
    /// Builds a one-tab workspace for die set data; the library workspace registers the same id and
    /// view model type as one of its tabs.
    /// </summary>
    private Workspace CreateDieSetWorkspace(IServiceProvider serviceProvider)
    {
        NavigationService nav = new NavigationService();

        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "dieset-entry",
            displayName: "Die Sets",
            icon: "Wrench",
            userControlId: serviceProvider.GetRequiredService<DieSetManagementVm>(),
            canUserClose: true));

        Workspace result = new Workspace(nav, "Die Sets", "Wrench", "dieSetData");

        RegisterWorkspaceNavigationVm(result, new NavigationVm(nav));

        return result;
    }

    /// <summary>
    /// Builds a one-tab workspace for material data, matching the "material-entry" tab of the
    /// library workspace.
    /// </summary>
    private Workspace CreateMaterialsWorkspace(IServiceProvider serviceProvider)
    {
        NavigationService nav = new NavigationService();

        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "material-entry",
            displayName: "Materials",
            icon: "Layers",
            userControlId: serviceProvider.GetRequiredService<MaterialManagementVm>(),
            canUserClose: true));

        Workspace result = new Workspace(nav, "Materials", "Layers", "materialsData");

        RegisterWorkspaceNavigationVm(result, new NavigationVm(nav));

        return result;
    }

    /// <summary>
    /// Builds a one-tab workspace for material profiles, matching the "profile-entry" tab of the
    /// library workspace.
    /// </summary>
    private Workspace CreateProfilesWorkspace(IServiceProvider serviceProvider)
    {
        NavigationService nav = new NavigationService();
            
        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "profile-entry",
            displayName: "Profiles",
            icon: "CircleBox",
            userControlId: serviceProvider.GetRequiredService<MaterialProfileManagementVm>(),
            canUserClose: true));

        Workspace result = new Workspace(nav, "Profiles", "CircleBox", "profilesData");

        RegisterWorkspaceNavigationVm(result, new NavigationVm(nav));

        return result;
    }

    /// <summary>
    /// Builds a one-tab workspace for die set stock parameters, matching the
    /// "dieset-stock-params-edit" tab of the library workspace.
    /// </summary>
    private Workspace CreateParametersWorkspace(IServiceProvider serviceProvider)
    {
        NavigationService nav = new NavigationService();

        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "dieset-stock-params-edit",
            displayName: "Params",
            icon: "WrenchCog",
            userControlId: serviceProvider.GetRequiredService<DieSetStockParametersManagementVm>(),
            canUserClose: true));

        Workspace result = new Workspace(nav, "Parameters", "WrenchCog", "parametersData");

        RegisterWorkspaceNavigationVm(result, new NavigationVm(nav));

        return result;
    }

    /// <summary>
    /// Builds the library workspace. It repeats the four data targets of the single-tab workspaces
    /// with the same ids, names and icons, and adds an Exchange tab for DataExchangeVm at the end.
    /// </summary>
    private Workspace CreateTechDataWorkspace(IServiceProvider serviceProvider)
    {
        NavigationService nav = new NavigationService();

        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "dieset-entry",
            displayName: "Die Sets",
            icon: "Wrench",
            userControlId: serviceProvider.GetRequiredService<DieSetManagementVm>(),
            canUserClose: true));

        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "material-entry",
            displayName: "Materials",
            icon: "Layers",
            userControlId: serviceProvider.GetRequiredService<MaterialManagementVm>(),
            canUserClose: true));

        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "profile-entry",
            displayName: "Profiles",
            icon: "CircleBox",
            userControlId: serviceProvider.GetRequiredService<MaterialProfileManagementVm>(),
            canUserClose: true));

        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "dieset-stock-params-edit",
            displayName: "Params",
            icon: "WrenchCog",
            userControlId: serviceProvider.GetRequiredService<DieSetStockParametersManagementVm>(),
            canUserClose: true));

        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "user-data-exchange",
            displayName: "Exchange",
            icon: "ArrowLeftRightBold",
            userControlId: serviceProvider.GetRequiredService<DataExchangeVm>(),
            canUserClose: true));

        Workspace result = new Workspace(nav, "Library", "Database", "library");

        RegisterWorkspaceNavigationVm(result, new NavigationVm(nav));

        return result;
    }

    /// <summary>
    /// Builds the machine settings workspace with seven tabs: User, Network, Spindle, Pump, Tuning,
    /// About and OSS, in that order.
    /// </summary>
    private Workspace CreateSettingsModeWorkspace(IServiceProvider serviceProvider)
    {
        NavigationService nav = new NavigationService();
        var networkSettingsVm = serviceProvider.GetRequiredService<NetworkSettingsVm>();
        // RequiresSudo is set from the IsRaspberryPi check before the network view model is
        // registered as a target, so the flag is already in place when the tab can be opened.
        networkSettingsVm.RequiresSudo = IsRaspberryPi();

        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "user-settings",
            displayName: "User",
            icon: "Account",
            userControlId: serviceProvider.GetRequiredService<UserConfigVm>(),
            canUserClose: true));

        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "network",
            displayName: "Network",
            icon: "Wifi",
            userControlId: networkSettingsVm,
            canUserClose: true));

        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "spindle-encoder-settings",
            displayName: "Spindle",
            icon: "AngleAcute",
            userControlId: serviceProvider.GetRequiredService<SpindleEncoderSettingsVm>(),
            canUserClose: true));

        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "pump-settings",
            displayName: "Pump",
            icon: "Pump",
            userControlId: serviceProvider.GetRequiredService<PumpSettingsVm>(),
            canUserClose: true));

        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "tuning",
            displayName: "Tuning",
            icon: "ChartBellCurveCumulative",
            userControlId: serviceProvider.GetRequiredService<Cs9010TuningVm>(),
            canUserClose: true));

        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "about",
            displayName: "About",
            icon: "InformationOutline",
            userControlId: serviceProvider.GetRequiredService<AboutVm>(),
            canUserClose: true));

        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "oss",
            displayName: "OSS",
            icon: "OpenSourceInitiative",
            userControlId: serviceProvider.GetRequiredService<OpenSourceVm>(),
            canUserClose: true));

        Workspace result = new Workspace(nav, "Machine", "Cog", "settings");

        RegisterWorkspaceNavigationVm(result, new NavigationVm(nav));

        return result;
    }

    /// <summary>
    /// Builds a one-tab electronic labels workspace holding the compliance label view model.
    /// </summary>
    private Workspace CreateELabelWorkspace(IServiceProvider serviceProvider)
    {
        NavigationService nav = new NavigationService();

        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "fcc",
            displayName: "FCC",
            icon: "Fcc",
            userControlId: serviceProvider.GetRequiredService<FccComplianceLabelVm>(),
            canUserClose: true));

        Workspace result = new Workspace(nav, "E-Labels", "LabelMultiple", "elabels");

        RegisterWorkspaceNavigationVm(result, new NavigationVm(nav));

        return result;
    }

    /// <summary>
    /// Builds a one-tab power workspace holding the program shutdown view model.
    /// </summary>
    private Workspace CreateShutdownWorkspace(IServiceProvider serviceProvider)
    {
        NavigationService nav = new NavigationService();

        nav.RegisterNavigationTarget(new NavigationTarget(
            id: "shutdown",
            displayName: "Power",
            icon: "PowerSettings",
            userControlId: serviceProvider.GetRequiredService<ProgramShutdownVm>(),
            canUserClose: true));

        Workspace result = new Workspace(nav, "Power", "PowerSettings", "shutdown");

        RegisterWorkspaceNavigationVm(result, new NavigationVm(nav));

        return result;
    }

    /// Drops a sentinel file under /run after the main window's first Loaded event,
    /// signalling that the GUI actually rendered. Only on deployed ARM64.
    private void HookM50UiReadySentinel(Avalonia.Controls.Window mainWindow)
    {
        // Outside a deployed target no Loaded handler is attached at all, so nothing runs on later
        // loads either.
        if (!IsDeployedTarget()) return;

        // This local is captured by the Loaded handler and persists across invocations, which
        // turns the handler into a run-once action.
        bool sentinelWritten = false;
        mainWindow.Loaded += (_, _) =>
        {
            if (sentinelWritten) return;
            // The flag is set on the event's thread before any work is queued, so a second Loaded
            // event returns at once instead of starting a second write.
            sentinelWritten = true;

            // The write runs on the thread pool and the task is discarded, so the Loaded handler
            // returns immediately. Every failure is caught inside the task and logged as a
            // warning, never thrown.
            _ = Task.Run(async () =>
            {
                try
                {
                    // The runner is resolved when the window loads, not when the hook is attached,
                    // so it must be registered by then.
                    var runner = _serviceProvider.GetRequiredService<IPrivilegedCommandRunner>();
                    // The directory is created first with mode 0755; if that command fails, the
                    // exit code and stderr are logged and the touch is skipped, because the marker
                    // file cannot be created without its directory.
                    var mkdir = await runner.RunAsync(
                        "install -d -m 0755 /run/m50-ui", CancellationToken.None);
                    if (!mkdir.Succeeded)
                    {
                        _logger?.LogWarning("Failed to create /run/m50-ui (exit={Exit}): {Stderr}",
                            mkdir.ExitCode, mkdir.StdErr);
                        return;
                    }

                    // The marker file is created only after the directory command succeeds. Its
                    // failure is logged as a warning and nothing is retried.
                    var touch = await runner.RunAsync(
                        "touch /run/m50-ui/ready", CancellationToken.None);
                    if (!touch.Succeeded)
                    {
                        _logger?.LogWarning("Failed to write /run/m50-ui/ready (exit={Exit}): {Stderr}",
                            touch.ExitCode, touch.StdErr);
                    }
                }
                catch (Exception ex)
                {
                    // With a null logger the null-conditional call skips logging, so errors here
                    // pass silently.
                    _logger?.LogWarning(ex, "Error writing /run/m50-ui/ready");
                }
            });
        };
    }

    /// <summary>
    /// True only when the OS architecture is ARM64 and the base directory starts with the install
    /// prefix. The ordinal comparison avoids culture rules, and trimming trailing slashes first
    /// means a base directory ending in a slash still matches. Being a prefix check, subdirectories
    /// of the prefix also count.
    /// </summary>
    private static bool IsDeployedTarget() =>
        System.Runtime.InteropServices.RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64
        && AppContext.BaseDirectory.TrimEnd('/').StartsWith("/usr/lib/m50-ui", StringComparison.Ordinal);
}
