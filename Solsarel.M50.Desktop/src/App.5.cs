/*
 * Sets up the desktop app's service container, its database and its workspace navigation.
 * ConfigureUiServices registers parsers, factories, view models and views, and fills a ViewLocator
 * whose factories read _serviceProvider only when a view is requested, so that field must be set
 * by then. ConfigureDbProvider needs a built provider: it checks the settings, picks the SQLite
 * provider and, if no database exists, copies a bundled file, runs migrations and seeds sample
 * rows, then adds missing gain maps and root categories. CreateNavigationAndVms builds each
 * workspace, each with its own NavigationService and navigation view model, and registers them
 * with the shared WorkspaceService.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using FluentMigrator.Runner;
using Solsarel.Core;
using Solsarel.Core.Configuration;
using Solsarel.Core.DependencyInjection;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Core.Navigation;
using Solsarel.Core.Parsing;
using Solsarel.Data;
using Solsarel.Data.Configuration;
using Solsarel.Data.DataProviders;
using Solsarel.Data.Mapping;
using Solsarel.Data.Mapping.Builder;
using Solsarel.Data.Migration;
using Solsarel.Domain;
using Solsarel.Domain.Bender;
using Solsarel.Domain.Common;
using Solsarel.Domain.MaterialProfiles;
using Solsarel.Gui.Avalonia.SingleWindowApplication;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.Industrial.Bus;
using Solsarel.M50.Desktop;
using Solsarel.M50.Desktop.Installation;
using Solsarel.M50.Desktop.Machine;
using Solsarel.M50.Desktop.Tech;
using Solsarel.M50.Desktop.ViewModels;
using Solsarel.M50.Desktop.ViewModels.Bender;
using Solsarel.M50.Desktop.Views;
using Solsarel.M50.Desktop.Views.Dialogs;
using LinqToDB.Mapping;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Solsarel.M50.Desktop;

public partial class App : Application
{
    private void ConfigureUiServices(IServiceCollection services)
    {
        services.AddSingleton<WorkspaceService>();
        // The interface resolves to the same singleton WorkspaceService, so both keys share one
        // instance and its state. The ignored URL list is assigned only when this interface is
        // first resolved, not when WorkspaceService is resolved directly. "motor-toggle" matches
        // the target key registered in the single bend and part workspaces below.
        services.AddSingleton<IUrlNavigationService>(sp =>
        {
            var workspaceService = sp.GetRequiredService<WorkspaceService>();
            workspaceService.LastNavigatedIgnoredUrls = new[] { "motor-toggle", "shutdown/shutdown" };
            return workspaceService;
        });
        services.AddSingleton<IStringValueParser, CalculatorParser>();
        services.AddSingleton<IStringFormatter, M50StringFormatter>();
        services.AddSingleton<IDialogService, AvaloniaMainWindowDialogService>();
        // Built by a factory so the shutdown request file path and a typed logger can be passed to
        // the constructor.
        services.AddSingleton<IApplicationControl>(sp =>
            new AvaloniaApplicationControl(ShutdownRequestFilePath, sp.GetRequiredService<ILogger<AvaloniaApplicationControl>>()));
        // Every ViewModelBase type found is registered as transient, so each resolve returns a new
        // instance.
        foreach (var type in _scopedTypeFinder.Find<ViewModelBase>(true))
        {
            _ = services.AddTransient(type);
        }

        services.AddTransient<TubeBendNode>();

        foreach (var type in _scopedTypeFinder.Find<ProfileParametersVm>(true))
        {
            _ = services.AddTransient(type);
        }

        // The factory maps each profile domain type to its parameter view model type and creates
        // instances through sp; only round and rectangular profiles are mapped here.
        _ = services.AddSingleton<IProfileParametersVmFactory>(sp =>
        {
            var factory = new ProfileParametersVmFactory(sp);
            factory.Register(typeof(RoundProfile), typeof(RoundProfileParametersVm));
            factory.Register(typeof(RectangularProfile), typeof(RectangularProfileParametersVm));
            return factory;
        });


        // Open generic registration: any IFactory<T> request resolves to DiFactory<T> for the same
        // T.
        _ = services.AddSingleton(typeof(IFactory<>), typeof(DiFactory<>));

        // One instance is created here and registered as that instance, so the factories added
        // below are on the same locator the container hands out.
        var viewLocator = new ViewLocator();
        services.AddSingleton(viewLocator);
        // Materialized once because it is searched again for every view model type in the loop
        // below.
        var viewInterfaces = _scopedTypeFinder.Find(typeof(IViewFor<>), true).ToList();
        foreach (var vmType in _scopedTypeFinder.Find<ViewModelBase>(true))
        {
            // Takes the last view type with any interface whose generic arguments include vmType.
            // If two views match one view model, the one found later in the list is used.
            var vType = viewInterfaces.LastOrDefault(
                x => x.GetInterfaces().Any(
                    y => y.GenericTypeArguments.Contains(vmType)));
            // View models with no matching view get neither a view registration nor a locator
            // factory.
            if (vType is null)
            {
                continue;
            }

            _ = services.AddTransient(vType);
            // The lambda captures vType and reads _serviceProvider when it runs, not now.
            // GetService gives null for an unregistered type, and the as-cast gives null if the
            // result is not a Control.
            viewLocator.RegisterViewFactory(
                vmType,
                () => _serviceProvider.GetService(vType) as Control);
        }

        // These three closed generic selection dialog view models all use the one
        // SelectionDialogView type, so each is mapped to it explicitly.
        viewLocator.RegisterViewFactory(
            typeof(SelectionDialogVm<DieSetEntityNode, DieSetSelectionFilterVm>),
            () => _serviceProvider.GetService(typeof(SelectionDialogView)) as Control);
        viewLocator.RegisterViewFactory(
            typeof(SelectionDialogVm<MaterialNode, MaterialSelectionFilterVm>),
            () => _serviceProvider.GetService(typeof(SelectionDialogView)) as Control);
        viewLocator.RegisterViewFactory(
            typeof(SelectionDialogVm<MaterialProfileEntityNode, MaterialProfileSelectionFilterVm>),
            () => _serviceProvider.GetService(typeof(SelectionDialogView)) as Control);
    }

    /// <summary>
    /// Throws if the DbConfig section is missing, the connection string is blank, or the provider
    /// type is anything other than SqLite; those checks run before any database access.
    /// </summary>
    private void ConfigureDbProvider(IServiceProvider serviceProvider)
    {
        var dbSettings = _applicationSettings?.Get<DbConfig>()
                         ?? throw new Exception("BUG: DbSettings not found");
        if (string.IsNullOrWhiteSpace(dbSettings.ConnectionString))
        {
            throw new Exception($"BUG: DB connection string not set");
        }

        // GetService rather than GetRequiredService, so typeFinder may be null when passed to
        // InitializeDatabase.
        var typeFinder = serviceProvider.GetService<ITypeFinder>();
        var fileSystemPathProvider = serviceProvider.GetRequiredService<IFileSystemPathProvider>();
        var dbDataProviderManager = serviceProvider.GetRequiredService<DbDataProviderManager>();
        var entityBuilderFactory = serviceProvider.GetRequiredService<IEntityBuilderFactory>();
        // The same descriptor manager goes to both the metadata reader and the SQLite provider, so
        // mappings the reader builds are seen by the provider.
        var entityDescriptorManager = new DbEntityDescriptorManager();
        var metadataReader = new FluentMigratorMetadataReader(
            entityBuilderFactory,
            entityDescriptorManager);
        // Replaces path tokens in the connection string with real paths. This changes the settings
        // object itself, which is then handed to the manager.
        dbSettings.ConnectionString =
            fileSystemPathProvider.GetDeTokenizedPath(
                dbSettings.ConnectionString);
        dbDataProviderManager.DbSettings = dbSettings;
        if (dbSettings.DataProviderType == DataProviderType.SqLite)
        {
            // A new schema named after LinqToDB's SQLite provider and layered on its mapping
            // schema, with the FluentMigrator reader added so entity mappings come from the entity
            // builders.
            var mappingSchema = new MappingSchema(
                SqLiteDataProvider.StaticLinq2DbDataProvider.Name,
                SqLiteDataProvider.StaticLinq2DbDataProvider.MappingSchema);
            mappingSchema.AddMetadataReader(metadataReader);
            dbDataProviderManager.ActiveDbDataProvider = new SqLiteDataProvider(
                dbSettings, entityDescriptorManager, mappingSchema);
        }
        else
        {
            throw new Exception("BUG: DataProviderType must be set");
        }

        // New database only: copy the bundled default file to the path resolved for "db", run
        // migrations found in SchemaMigration's assembly, then seed sample die sets. File.Copy
        // throws if the target file already exists.
        if (!dbDataProviderManager.ActiveDbDataProvider.DatabaseExists())
        {
            File.Copy(AppDomain.CurrentDomain.BaseDirectory + "/Assets/m50_default.db",
                fileSystemPathProvider.GetPathForFile("db").Path);
            var migrationManager = serviceProvider.GetRequiredService<IMigrationManager>();
            dbDataProviderManager.ActiveDbDataProvider.InitializeDatabase(typeof(SchemaMigration).Assembly,
                migrationManager,
                typeFinder);
            InstallSampleDieSetsIfMissing(serviceProvider);
        }
        // Runs on every start, not only when the database was just created.
        VerifySingleAxisGainMapsExist(serviceProvider);

        // Categories are read once; both checks below use this snapshot. Matching is ordinal and
        // case-sensitive on the exact Path "Material" or "Profile".
        var categoryRepository = serviceProvider.GetRequiredService<IRepository<Category>>();
        var categories = categoryRepository.GetAll();
        if (categories.FirstOrDefault(x => string.Equals(x.Path, "Material", StringComparison.Ordinal)) is null)
        {
            categoryRepository.Insert(CategoryData.DefaultMaterialCategories);
        }

        // The snapshot is not reloaded after the insert above, so this check sees the categories
        // as they were before it.
        if (categories.FirstOrDefault(x => string.Equals(x.Path, "Profile", StringComparison.Ordinal)) is null)
        {
            categoryRepository.Insert(CategoryData.DefaultMaterialProfileCategories);
        }
    }

    /// <summary>
    /// Called only for a new database. Die sets are seeded only if the table is empty. Material
    /// categories are added if missing, so the later check in ConfigureDbProvider finds them and
    /// inserts nothing.
    /// </summary>
    private void InstallSampleDieSetsIfMissing(IServiceProvider serviceProvider)
    {
        var dieSetRepository = serviceProvider.GetRequiredService<IRepository<DieSet>>();
        if (!dieSetRepository.GetAll().Any())
        {
            dieSetRepository.Insert(DieSetData.SampleData);
        }

        var categoryRepository = serviceProvider.GetRequiredService<IRepository<Category>>();
        var categories = categoryRepository.GetAll();
        if (categories.FirstOrDefault(x => string.Equals(x.Path, "Material", StringComparison.Ordinal)) is null)
        {
            categoryRepository.Insert(CategoryData.DefaultMaterialCategories);
        }
    }

    /// <summary>
    /// Inserts the default M50 gain map data only when the table holds no rows at all; one existing
    /// row skips the whole insert.
    /// </summary>
    private void VerifySingleAxisGainMapsExist(IServiceProvider serviceProvider)
    {
        var repository = serviceProvider.GetRequiredService<IRepository<SingleAxisCylinderGainMap>>();
        if (repository.GetAll().Any())
        {
            return;
        }

        repository.Insert(SingleAxisCylinderGainMapData.DefaultM50Data);
    }

    /// <summary>
    /// The main window view model wraps the grid, which wraps a WorkspaceNavigationVm. That view
    /// model gets GetWorkspaceNavigationVm as a callback to look up the navigation view model each
    /// Create method registers.
    /// </summary>
    private SingleWindowApplicationMainWindowVm CreateNavigationAndVms(IServiceProvider serviceProvider)
    {
        var navigationService = serviceProvider.GetRequiredService<WorkspaceService>();
        var logger = serviceProvider.GetRequiredService<ILogger<SingleWindowApplicationMainWindowVm>>();
        var mainWindowVm = new SingleWindowApplicationMainWindowVm(
            new MainGridVm(new WorkspaceNavigationVm(navigationService, GetWorkspaceNavigationVm)), logger);

        // Placeholder workspace with no navigation service and empty strings.
        var defaultWorkspace = new Workspace(null, string.Empty, string.Empty, string.Empty);
        // Each Create method resolves its view models and registers its navigation view model
        // before the workspace is registered below.
        var manualModeWorkspace = CreateManualModeWorkspace(serviceProvider);
        var autoModeWorkspace = CreateAutoModeWorkspace(serviceProvider);
        var diagnosticsModeWorkspace = CreateDiagnosticsModeWorkspace(serviceProvider);
        var settingsWorkspace = CreateSettingsModeWorkspace(serviceProvider);
        var shutdownWorkspace = CreateShutdownWorkspace(serviceProvider);
        var techDataWorkspace = CreateTechDataWorkspace(serviceProvider);
        var calculatorWorkspace = CreateCalculatorWorkspace(serviceProvider);
        var eLabelWorkspace = CreateELabelWorkspace(serviceProvider);

        // Workspaces go to WorkspaceService in this order. The same defaultWorkspace instance is
        // passed eight times between the calculator and settings workspaces.
        navigationService.RegisterWorkspace(manualModeWorkspace);
        navigationService.RegisterWorkspace(autoModeWorkspace);
        navigationService.RegisterWorkspace(techDataWorkspace);
        navigationService.RegisterWorkspace(calculatorWorkspace);
        navigationService.RegisterWorkspace(defaultWorkspace);
        navigationService.RegisterWorkspace(defaultWorkspace);
        navigationService.RegisterWorkspace(defaultWorkspace);
        navigationService.RegisterWorkspace(defaultWorkspace);
        navigationService.RegisterWorkspace(defaultWorkspace);
        navigationService.RegisterWorkspace(defaultWorkspace);
        navigationService.RegisterWorkspace(defaultWorkspace);
        navigationService.RegisterWorkspace(defaultWorkspace);
        navigationService.RegisterWorkspace(settingsWorkspace);
        navigationService.RegisterWorkspace(diagnosticsModeWorkspace);
        navigationService.RegisterWorkspace(eLabelWorkspace);
        navigationService.RegisterWorkspace(shutdownWorkspace);


        // Removes the first entry of Avalonia's global, process-wide DataValidators list; each
        // further call would remove the next entry.
        BindingPlugins.DataValidators.RemoveAt(0);
        return mainWindowVm;
    }

    /// <summary>
    /// The SingleBendVm is transient, so the paths set here apply only to the instance placed in
    /// this workspace.
    /// </summary>
    private Workspace CreateManualModeWorkspace(IServiceProvider serviceProvider)
    {
        var fileSystemPathProvider = serviceProvider.GetRequiredService<IFileSystemPathProvider>();
        var manualTubePath = fileSystemPathProvider.GetPathForFile("manual_bend_prog");
        var manualMode = serviceProvider.GetRequiredService<SingleBendVm>();
        manualMode.ManualTubePath = manualTubePath.Path;
        manualMode.LocalProgramsRootDirectoryPath = fileSystemPathProvider.GetDirectory("programs").Path;

        var navigationService = new NavigationService();
        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "manual-mode",
            "Single",
            "Bend",
            manualMode,
            true));
        // The pump toggle is registered with false as its last argument, unlike the bend target.
        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "motor-toggle",
            "Pump",
            "Pump",
            serviceProvider.GetRequiredService<MotorToggleVm>(),
            false));

        // Key "single"; its navigation is a plain NavigationVm over this workspace's own service.
        var workspace = new Workspace(navigationService, "Single Bend", "Bend", "single");
        RegisterWorkspaceNavigationVm(workspace, new NavigationVm(navigationService));
        return workspace;
    }

    /// <summary>
    /// The browse target gets the local programs directory before registration. The workspace's
    /// navigation view model is a TubeRequiredNavigationVm, which is also given the TubeController.
    /// </summary>
    private Workspace CreateAutoModeWorkspace(IServiceProvider serviceProvider)
    {
        var fileSystemPathProvider = serviceProvider.GetRequiredService<IFileSystemPathProvider>();
        var tubeSelectVm = serviceProvider.GetRequiredService<TubeSelectVm>();
        var tubeController = serviceProvider.GetRequiredService<TubeController>();
        tubeSelectVm.LocalProgramsRootDirectoryPath = fileSystemPathProvider.GetDirectory("programs").Path;
        var navigationService = new NavigationService();
        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "tube-select",
            "Browse",
            "File",
            tubeSelectVm,
            true));
        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "tube-view",
            "Viewer",
            "Eye",
            serviceProvider.GetRequiredService<PartVisualizerVm>(),
            true));
        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "tube-details",
            "Part",
            "PlaylistEdit",
            serviceProvider.GetRequiredService<TubeSummaryVm>(),
            true));
        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "tube-bends",
            "Bends",
            "Part",
            serviceProvider.GetRequiredService<TubeBendsVm>(),
            true));
        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "motor-toggle",
            "Pump",
            "Pump",
            serviceProvider.GetRequiredService<MotorToggleVm>(),
            false));
        var workspace = new Workspace(navigationService, "Part", "Part", "part");
        // Unlike the other workspaces, navigation here is built around the shared tube controller.
        RegisterWorkspaceNavigationVm(workspace, new TubeRequiredNavigationVm(navigationService, tubeController));
        return workspace;
    }

    /// <summary>
    /// Single-target workspace with key "calculator".
    /// </summary>
    private Workspace CreateCalculatorWorkspace(IServiceProvider serviceProvider)
    {
        var calculatorVm = serviceProvider.GetRequiredService<CalculatorVm>();
        var navigationService = new NavigationService();
        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "calculator",
            "Calculator",
            "Calculator",
            calculatorVm,
            true));

        var workspace = new Workspace(navigationService, "Calculator", "Calculator", "calculator");
        RegisterWorkspaceNavigationVm(workspace, new NavigationVm(navigationService));
        return workspace;
    }

    /// <summary>
    /// All four diagnostic view models are resolved up front.
    /// </summary>
    private Workspace CreateDiagnosticsModeWorkspace(IServiceProvider serviceProvider)
    {
        var busDiagnostics = serviceProvider.GetRequiredService<BusDiagnosticsVm>();
        var machineIoDiagnostics = serviceProvider.GetRequiredService<MachineIoDiagnosticsVm>();
        var updateDebug = serviceProvider.GetRequiredService<UpdateDebugVm>();
        var packetDiagnostics = serviceProvider.GetRequiredService<PacketDiagnosticsVm>();

        var navigationService = new NavigationService();
        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "machine-io",
            "IO",
            "ElectricSwitch",
            machineIoDiagnostics,
            true));
        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "packet-diagnostics",
            "Packets",
            "SerialPort",
            packetDiagnostics,
            true));
        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "communication-diagnostics",
            "Com",
            "Lan",
            busDiagnostics,
            true));
        // The update debug target is registered only in debug app updates mode; UpdateDebugVm is
        // resolved above in every case.
        if (_debugAppUpdatesMode)
        {
            navigationService.RegisterNavigationTarget(new NavigationTarget(
                "update-debug",
                "Updates",
                "Refresh",
                updateDebug,
                true));
        }

        var workspace = new Workspace(navigationService, "Diagnostics", "Stethoscope", "diagnostics");
        RegisterWorkspaceNavigationVm(workspace, new NavigationVm(navigationService));
        return workspace;
    }

    /// <summary>
    /// Same IO and bus targets as diagnostics, with the EMI test target first and no packet target.
    /// </summary>
    private Workspace CreateTestingModeWorkspace(IServiceProvider serviceProvider)
    {
        var busDiagnostics = serviceProvider.GetRequiredService<BusDiagnosticsVm>();
        var machineIoDiagnostics = serviceProvider.GetRequiredService<MachineIoDiagnosticsVm>();
        var machineEmiTesting = serviceProvider.GetRequiredService<MachineEmiTestingVm>();

        var navigationService = new NavigationService();
        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "emi-testing",
            "Tests",
            "Radio",
            machineEmiTesting,
            true));
        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "machine-io",
            "IO",
            "ElectricSwitch",
            machineIoDiagnostics,
            true));
        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "communication-diagnostics",
            "Com",
            "Lan",
            busDiagnostics,
            true));

        var workspace = new Workspace(navigationService, "Testing", "Radio", "testing");
        RegisterWorkspaceNavigationVm(workspace, new NavigationVm(navigationService));
        return workspace;
    }

    /// <summary>
    /// Single-target workspace for die set management, key "dieSetData".
    /// </summary>
    private Workspace CreateDieSetWorkspace(IServiceProvider serviceProvider)
    {
        var navigationService = new NavigationService();
        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "dieset-entry",
            "Die Sets",
            "Wrench",
            serviceProvider.GetRequiredService<DieSetManagementVm>(),
            true));

        var workspace = new Workspace(navigationService, "Die Sets", "Wrench", "dieSetData");
        RegisterWorkspaceNavigationVm(workspace, new NavigationVm(navigationService));
        return workspace;
    }

    /// <summary>
    /// Single-target workspace for material management, key "materialsData".
    /// </summary>
    private Workspace CreateMaterialsWorkspace(IServiceProvider serviceProvider)
    {
        var navigationService = new NavigationService();
        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "material-entry",
            "Materials",
            "Layers",
            serviceProvider.GetRequiredService<MaterialManagementVm>(),
            true));

        var workspace = new Workspace(navigationService, "Materials", "Layers", "materialsData");
        RegisterWorkspaceNavigationVm(workspace, new NavigationVm(navigationService));
        return workspace;
    }

    /// <summary>
    /// Single-target workspace for material profile management, key "profilesData".
    /// </summary>
    private Workspace CreateProfilesWorkspace(IServiceProvider serviceProvider)
    {
        var navigationService = new NavigationService();
        navigationService.RegisterNavigationTarget(new NavigationTarget(
            "profile-entry",
            "Profiles",
            "CircleBox",
            serviceProvider.GetRequiredService<MaterialProfileManagementVm>(),
            true));

        var workspace = new Workspace(navigationService, "Profiles", "CircleBox", "profilesData");
        RegisterWorkspaceNavigationVm(workspace, new NavigationVm(navigationService));
        return workspace;
    }
}
