using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Core.Plugins;
using FluentMigrator;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Conventions;
using FluentMigrator.Runner.Generators;
using FluentMigrator.Runner.Initialization;
using FluentMigrator.Runner.Processors;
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
using Solsarel.Domain.Bender;
using Solsarel.Domain.Common;
using Solsarel.Domain.Exchange;
using Solsarel.Domain.Exchange.Csv;
using Solsarel.Domain.Exchange.Implementations;
using Solsarel.Domain.MaterialProfiles;
using Solsarel.Gui.Avalonia.SingleWindowApplication;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.Backups;
using Solsarel.M50.Desktop.Bender;
using Solsarel.M50.Desktop.Installation;
using Solsarel.M50.Desktop.Machine;
using Solsarel.M50.Desktop.Tech;
using Solsarel.M50.Desktop.ViewModels;
using Solsarel.M50.Desktop.ViewModels.Bender;
using Solsarel.M50.Desktop.Views;
using Solsarel.M50.Desktop.Views.Dialogs;
using LinqToDB.Mapping;
using LinqToDB.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Reflection;

namespace Solsarel.M50.Desktop;

public partial class App : Application
{
   private void ConfigureDataServices(IServiceCollection services)
   {
      // The instance is registered under both the interface and the concrete type.
      // ConfigureDbProvider resolves the concrete type and must get this same object.
      services.AddSingleton<IDbDataProviderManager>(_dbDataProviderManager);
      services.AddSingleton(_dbDataProviderManager);
      services.AddTransient(typeof(IRepository<>), typeof(EntityRepository<>));
      services.AddTransient<Lazy<IVersionLoader>>(p => new Lazy<IVersionLoader>(() => p.GetRequiredService<IVersionLoader>()));

      // Fluent migrator related services
      var migrationAsms = _scopedTypeFinder.Find<ForwardOnlyMigration>()
                                           .Select(t => t.Assembly)
                                           .Distinct()
                                           .ToArray();

      // Fluentmigrator version history and control.
      services.AddFluentMigratorCore()
              .AddScoped<IProcessorAccessor, DbProcessorAccessor>()
              .AddScoped<IGeneratorAccessor, DbGeneratorAccessor>()
              .AddScoped<IConnectionStringAccessor>(
                            _ => _dbDataProviderManager.DbSettings ?? throw new Exception("Settings cannot be null when requesting connection string"))
              .AddScoped<IMigrationManager, FluentMigratorMigrationManager>()
              .AddSingleton<IConventionSet, DbConventionSet>()
              .ConfigureRunner(rb => rb.WithVersionTable(new MigrationVersionInfo())
                                       .AddSQLite()
                                       .AddPostgres()
                                       .ScanIn(migrationAsms).For.Migrations()
              );

      // With STRICT, FluentMigrator generators throw on expressions the database cannot express
      // instead of skipping them.
      services.AddOptions<GeneratorOptions>()
              .Configure(o => o.CompatibilityMode = CompatibilityMode.STRICT);

      // EntityBuilder services for parsing migrations into EntityDescriptor
      services.AddSingleton<IEntityBuilderFactory>(x => new EntityBuilderFactory(x));
      EntityBuilderFactory.ConfigureEntityBuilderServices(_scopedTypeFinder, services);

      // Service register for die-set library
      services.AddTransient<IDieSetService, DieSetService>();
      services.AddTransient<IMaterialProfileService, MaterialProfileService>();
      services.AddTransient<IMaterialService, MaterialService>();
      services.AddTransient<ICategoryService, CategoryService>();
      services.AddTransient<IFavoriteService, FavoriteService>();

      // CSV exchange: canonicalizer, tolerance, equivalence, and contract services.
      services.AddSingleton<INaturalKeyCanonicalizer, DefaultNaturalKeyCanonicalizer>();
      services.AddSingleton<Domain.Exchange.Tolerance.MaterialTolerance>();
      services.AddSingleton<Domain.Exchange.Tolerance.MaterialProfileTolerance>();
      services.AddSingleton<Domain.Exchange.Tolerance.DieSetTolerance>();
      services.AddSingleton<IPhysicalEquivalenceComparer, DefaultPhysicalEquivalenceComparer>();
      services.AddSingleton<IEntityCsvContractService, EntityCsvContractService>();
      services.AddTransient<IEntityCsvPersistenceService, EntityCsvPersistenceService>();
      services.AddTransient<IBackupListReader, BackupListReader>();
      services.AddTransient<IAutoBackupService, AutoBackupService>();
      services.AddTransient<IAutoBackupListReader, AutoBackupListReader>();
   }

   private void ConfigureUiServices(IServiceCollection services)
   {
      // Navigation
      services.AddSingleton<WorkspaceService>();
      // This registration returns the same WorkspaceService singleton. The ignore list is only set
      // when IUrlNavigationService is first resolved, so CreateNavigationAndVms resolves the
      // WorkspaceService through it and the list is set from the start.
      services.AddSingleton<IUrlNavigationService>(sp =>
      {
         WorkspaceService workspaceService = sp.GetRequiredService<WorkspaceService>();
         // "motor-toggle" must match the navigation target id registered in
         // CreateManualModeWorkspace. Renaming either side alone puts the pump toggle back into
         // last-navigated tracking.
         workspaceService.LastNavigatedIgnoredUrls = ["motor-toggle", "shutdown/shutdown"];
         return workspaceService;
      });

      // Miscellaneous
      services.AddSingleton<IStringValueParser, CalculatorParser>();
      services.AddSingleton<IStringFormatter, M50StringFormatter>();
      services.AddSingleton<IDialogService, AvaloniaMainWindowDialogService>();
      services.AddSingleton<IApplicationControl>(static sp =>
      {
         ILogger<AvaloniaApplicationControl> logger = sp.GetRequiredService<ILogger<AvaloniaApplicationControl>>();
         return new AvaloniaApplicationControl(ShutdownRequestFilePath, logger);
      });

      // Register view models
      foreach (Type vmType in _scopedTypeFinder.Find<ViewModelBase>())
      {
         // View models are transient, so each resolve yields a fresh instance. Workspaces keep the
         // one they configure at creation.
         services.AddTransient(vmType);
      }

      services.AddTransient<TubeBendNode>();

      // Concrete profile parameter VMs are registered via DI so they can take IStringFormatter
      // (and downstream of that, IFileSystemPathProvider) as constructor dependencies.
      foreach (Type profileVmType in _scopedTypeFinder.Find<ProfileParametersVm>())
      {
         services.AddTransient(profileVmType);
      }

      // Supporting a new profile type needs a Register pair here as well as a ProfileParametersVm
      // subclass for the scan above.
      services.AddSingleton<IProfileParametersVmFactory>(sp =>
      {
         ProfileParametersVmFactory factory = new ProfileParametersVmFactory(sp);
         factory.Register(typeof(RoundProfile),       typeof(RoundProfileParametersVm));
         factory.Register(typeof(RectangularProfile), typeof(RectangularProfileParametersVm));
         return factory;
      });

      // DiFactory provides generic creation of types from the main DI container
      services.AddSingleton(typeof(IFactory<>), typeof(DiFactory<>));
      // The scan above skips open generics; each selection dialog is closed over its item type here.
      services.AddTransient(typeof(SelectionDialogVm<,>));

      // The locator is created before the container is built so view factories can be added to the
      // same instance that is registered as a singleton.
      ViewLocator viewLocator = new ViewLocator();
      services.AddSingleton(viewLocator);

      // Register views and connect them to view model (dialogs, grids, etc)
      List<Type> viewTypes = _scopedTypeFinder.Find(typeof(IViewFor<>)).ToList();
      // When several views match a view model, the last one in viewTypes wins. The match accepts
      // the view model as a generic argument of any interface, not only IViewFor.
      foreach (Type vmType in _scopedTypeFinder.Find<ViewModelBase>())
      {
         Type? viewType = null;
         foreach (Type vType in viewTypes)
         {
            // Find the view type that implements a view of this view model
            if (vType.GetInterfaces().Any(x => x.GenericTypeArguments.Contains(vmType)))
            {
               viewType = vType;
            }
         }

         if (viewType is not null)
         {
            services.AddTransient(viewType);
            // The lambda reads the _serviceProvider field when the view is requested, not now. It
            // must not be called before that field is assigned.
            viewLocator.RegisterViewFactory(vmType, () => _serviceProvider.GetService(viewType) as Control);
         }
      }

      // Single selection dialog view is a generic view and will handle all panel view model types
      services.AddTransient<SelectionDialogView>();
      viewLocator.RegisterViewFactory(typeof(SelectionDialogVm<DieSetEntityNode, DieSetSelectionFilterVm>),  () => _serviceProvider.GetService(typeof(SelectionDialogView)) as Control);
      viewLocator.RegisterViewFactory(typeof(SelectionDialogVm<MaterialNode, MaterialSelectionFilterVm>),    () => _serviceProvider.GetService(typeof(SelectionDialogView)) as Control);
      viewLocator.RegisterViewFactory(typeof(SelectionDialogVm<MaterialProfileEntityNode, MaterialProfileSelectionFilterVm>), () => _serviceProvider.GetService(typeof(SelectionDialogView)) as Control);
   }

   private void ConfigureDbProvider(
      IServiceProvider serviceProvider
   )
   {
      // GUI running never without settings.
      DbConfig? dbSettings = _applicationSettings?.Get<DbConfig>();
      // A missing DbConfig or a blank connection string stops startup before any database access.
      if (dbSettings is null)
         throw new Exception("BUG: DbSettings not found");

      if (string.IsNullOrWhiteSpace(dbSettings.ConnectionString))
         throw new Exception("BUG: DB connection string not set");

      // Obtain some globally registered instances
      ITypeFinder? typeFinder = serviceProvider.GetService<ITypeFinder>();
      IFileSystemPathProvider pathProvider = serviceProvider.GetRequiredService<IFileSystemPathProvider>();
      IDbDataProviderManager dbDataProviderManager = serviceProvider.GetRequiredService<DbDataProviderManager>();
      IEntityBuilderFactory entityBuilderFactory = serviceProvider.GetRequiredService<IEntityBuilderFactory>();

      DbEntityDescriptorManager dbEntityDescriptorManager = new DbEntityDescriptorManager();
      FluentMigratorMetadataReader dbMetadataReader = new FluentMigratorMetadataReader(entityBuilderFactory, dbEntityDescriptorManager);

      // Obtain database connection string with path /tokens tokeniized (F:xx) replaced (since we're including ApplicationSettings we can't use regex)
      dbSettings.ConnectionString = pathProvider.GetDeTokenizedPath(dbSettings.ConnectionString);

      // Initialize the DataProviderManager and set the database settings (must be done late when paths are known)
      dbDataProviderManager.DbSettings = dbSettings;

      // Create the configured database data provider
      if (dbSettings.DataProviderType == DataProviderType.SqLite)
      {
         // The schema extends linq2db's SQLite mapping schema. The added reader builds entity
         // descriptors from the migration definitions.
         MappingSchema dbMappingSchema = new MappingSchema(SqLiteDataProvider.StaticLinq2DbDataProvider.Name, SqLiteDataProvider.StaticLinq2DbDataProvider.MappingSchema);
         dbMappingSchema.AddMetadataReader(dbMetadataReader);
         dbDataProviderManager.ActiveDbDataProvider = new SqLiteDataProvider(dbSettings, dbEntityDescriptorManager, dbMappingSchema);
      }
      else
      {
         // Only SQLite gets a data provider here, even though the runner also registers Postgres.
         throw new Exception("BUG: DataProviderType must be set");
      }

      // Check the database and migrate it
      if (!dbDataProviderManager.ActiveDbDataProvider.DatabaseExists())
      {
         // SQLite's engine will create an empty DB file and open it without bitching, so the file must be created from our default embedded backup.
         File.Copy(AppDomain.CurrentDomain.BaseDirectory + "/Assets/m50_default.db", pathProvider.GetPathForFile("db").Path);

         // Migrate the database and install from the Core DB resources assembly
         IMigrationManager migrationManager = serviceProvider.GetRequiredService<IMigrationManager>();
         dbDataProviderManager.ActiveDbDataProvider.InitializeDatabase(typeof(SchemaMigration).Assembly, migrationManager, typeFinder);

         // Seed sample die sets on first launch. Only the fresh-DB path lands here.
         InstallSampleDieSetsIfMissing(serviceProvider);
      }

      // V1.12 (P1a) AutoCyl gain maps - verify-and-ensure on every boot, NOT only on
      // first-launch. Lives OUTSIDE the !Exists() gate so both the fresh-DB path and
      // the upgrade path are covered.
      VerifySingleAxisGainMapsExist(serviceProvider);

      // Install a factory material category if it's missing (having categories in the database is a 3NF violation, could
      // just as well install it with the migration)
      IRepository<Category> dbCategoryRepository = serviceProvider.GetRequiredService<IRepository<Category>>();
      // This single snapshot feeds both checks below, so inserting the material categories does
      // not change the profile check. Matching is ordinal and case-sensitive: "material" would not
      // count as present.
      IList<Category> categories = dbCategoryRepository.GetAll();

      Category? materialCategory = categories.FirstOrDefault(static x => string.Equals(x.Path, "Material", StringComparison.Ordinal));
      if (materialCategory is null)
         dbCategoryRepository.Insert(CategoryData.DefaultMaterialCategories);

      Category? materialProfileCategory = categories.FirstOrDefault(static x => string.Equals(x.Path, "Profile", StringComparison.Ordinal));
      if (materialProfileCategory is null)
         dbCategoryRepository.Insert(CategoryData.DefaultMaterialProfileCategories);
   }

   private void InstallSampleDieSetsIfMissing(IServiceProvider serviceProvider)
   {
      IRepository<DieSet> dieSetRepository = serviceProvider.GetRequiredService<IRepository<DieSet>>();
      // GetAll loads every die set just to test for emptiness, and sample data goes in only when
      // the table is empty.
      if (!dieSetRepository.GetAll().Any())
         dieSetRepository.Insert(DieSetData.SampleData);

      IRepository<Category> categoryRepository = serviceProvider.GetRequiredService<IRepository<Category>>();
      IList<Category>       categories         = categoryRepository.GetAll();
      if (categories.FirstOrDefault(static x => string.Equals(x.Path, "Material", StringComparison.Ordinal)) is null)
         categoryRepository.Insert(CategoryData.DefaultMaterialCategories);
   }

   /// <summary>
   /// V1.12 (P1a). Seeds the M50 AutoCyl gain maps if the table holds none. Called on
   /// every launch. Extracted out of <see cref="ConfigureDbProvider"/> so the gate can
   /// sit OUTSIDE the <c>!Exists()</c> branch - existing databases need the gain maps too.
   /// </summary>
   private void VerifySingleAxisGainMapsExist(IServiceProvider serviceProvider)
   {
      IRepository<SingleAxisCylinderGainMap> gainMapRepository = serviceProvider.GetRequiredService<IRepository<SingleAxisCylinderGainMap>>();
      if (!gainMapRepository.GetAll().Any())
         gainMapRepository.Insert(SingleAxisCylinderGainMapData.DefaultM50Data);
   }

   private SingleWindowApplicationMainWindowVm CreateNavigationAndVms(IServiceProvider serviceProvider)
   {
      WorkspaceService workspaceService = (WorkspaceService)serviceProvider.GetRequiredService<IUrlNavigationService>();

      ILogger<SingleWindowApplicationMainWindowVm> vmLogger = serviceProvider.GetRequiredService<ILogger<SingleWindowApplicationMainWindowVm>>();
      SingleWindowApplicationMainWindowVm mainWindowVm = new SingleWindowApplicationMainWindowVm(new MainGridVm(new WorkspaceNavigationVm(workspaceService, GetWorkspaceNavigationVm)), vmLogger);

      // One empty placeholder, used by every dormant workspace.
      Workspace dormant = new Workspace(null, string.Empty, string.Empty, string.Empty);

      // Live workspaces.
      Workspace manualWorkspace   = CreateManualModeWorkspace(serviceProvider);
      Workspace autoWorkspace     = CreateAutoModeWorkspace(serviceProvider);
      Workspace diagnosticsMode   = CreateDiagnosticsModeWorkspace(serviceProvider);
      Workspace settingsMode      = CreateSettingsModeWorkspace(serviceProvider);
      Workspace shutdownWorkspace = CreateShutdownWorkspace(serviceProvider);
      Workspace techDataWorkspace = CreateTechDataWorkspace(serviceProvider);
      Workspace calculatorWorkspace = CreateCalculatorWorkspace(serviceProvider);
      Workspace eLabelWorkspace = CreateELabelWorkspace(serviceProvider);
      Workspace setTimeWorkspace = CreateClockWorkspace(serviceProvider);

      // Work zone.
      workspaceService.RegisterWorkspace(manualWorkspace);          // Single Bend
      workspaceService.RegisterWorkspace(autoWorkspace);            // Auto Bend

      // Manage zone.
      workspaceService.RegisterWorkspace(techDataWorkspace);        // Tech Data
      workspaceService.RegisterWorkspace(calculatorWorkspace);      // Calculator
      workspaceService.RegisterWorkspace(setTimeWorkspace);         // Set Time

      // Dormant: empty placeholder slots.
      workspaceService.RegisterWorkspace(dormant);
      workspaceService.RegisterWorkspace(dormant);
      workspaceService.RegisterWorkspace(dormant);
      workspaceService.RegisterWorkspace(dormant);
      workspaceService.RegisterWorkspace(dormant);
      workspaceService.RegisterWorkspace(dormant);
      workspaceService.RegisterWorkspace(dormant);

      // System zone.
      workspaceService.RegisterWorkspace(settingsMode);             // Settings
      workspaceService.RegisterWorkspace(diagnosticsMode);          // Diagnostics
      workspaceService.RegisterWorkspace(eLabelWorkspace);          // Element Label
      workspaceService.RegisterWorkspace(shutdownWorkspace);        // Shutdown Machine

      // SOLSAREL ported Avalonia default behavior cannot be overridden in the Program.cs so we apparently need to do this here
      // Default data validation popped up popups for invalid user input, we're doing that inside the VM, so nuke validators
      BindingPlugins.DataValidators.RemoveAt(0);

      return mainWindowVm;
   }

   private Workspace CreateManualModeWorkspace(IServiceProvider serviceProvider)
   {
      IFileSystemPathProvider pathProvider =  serviceProvider.GetRequiredService<IFileSystemPathProvider>();
      FileSystemPathProviderItem tubeBendPathProvider = pathProvider.GetPathForFile("manual_bend_prog");
      SingleBendVm singleBendVm = serviceProvider.GetRequiredService<SingleBendVm>();
      singleBendVm.ManualTubePath = tubeBendPathProvider.Path;
      // The cast throws InvalidCastException if the "programs" entry is not a
      // FileSystemPathProviderItem.
      singleBendVm.LocalProgramsRootDirectoryPath = pathProvider.GetDirectory("programs").Path;

      // Define the workspace sub-navigation
      NavigationService workspaceNavigationService = new NavigationService();
      workspaceNavigationService.RegisterNavigationTarget(new NavigationTarget("manual-mode", "Single", "Bend", singleBendVm, canUserClose: true));
      workspaceNavigationService.RegisterNavigationTarget(new NavigationTarget("motor-toggle", "Pump", "Pump", serviceProvider.GetRequiredService<MotorToggleVm>()));

      Workspace workspace = new Workspace(workspaceNavigationService, "Single Bend", "Bend", "single");
      RegisterWorkspaceNavigationVm(workspace, new NavigationVm(workspaceNavigationService));

      return workspace;
   }
}
