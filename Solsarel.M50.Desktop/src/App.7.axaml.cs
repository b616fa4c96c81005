using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Solsarel.Core;
using Solsarel.Core.Runtime;
using Solsarel.Data.Migrations;
using Solsarel.Industrial.Bus.Ports;
using Solsarel.M50.Desktop.Services;
using Solsarel.M50.Desktop.Ui;
using Solsarel.M50.Desktop.ViewModels;
using Solsarel.M50.Desktop.Views;
using Solsarel.M50.Runtimes;
using Solsarel.M50.Runtimes.Mpp.Ultimate;
using Solsarel.M50.Runtimes.Optics;
using Solsarel.M50.Runtimes.Regrind;
using Solsarel.M50.Runtimes.Shotgun;
using Solsarel.M50.Runtimes.Shotgun.Pistols;
using Solsarel.M50.Runtimes.Shotgun.Pumps;
using Solsarel.M50.Runtimes.Shotgun.Revolvers;
using Solsarel.M50.Runtimes.Shotgun.Trucks;
using Solsarel.M50.Runtimes.Sortrite;
using LinqToDB.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;

namespace Solsarel.M50.Desktop;

public class App : Application
{
    /// <summary>
    /// Initializes the Avalonia application instance.
    /// </summary>
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Called when the framework has completed initialization; starts logging, opens the SQLite database, runs migrations, seeds runtime services and UI, and starts the first available runtime.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        SetupLogging();
        SetupRallaniaDatabase();

        var services = new ServiceCollection();

        // Migration runner
        var jd2CombinedAssembly = typeof(Solsarel.Data.Combined.IJd2CombinedMigrationService).Assembly;

        services.AddJd2MigrationsFromAssembly(typeof(JobTotalsColumns).Assembly);
        services.AddJd2MigrationsFromAssembly(typeof(MachineAlarmsSchema).Assembly);
        services.AddJd2MigrationsFromAssembly(typeof(MachineRuntimeStateSchema).Assembly);
        services.AddJd2MigrationsFromAssembly(typeof(OpticsSortedTransactionsTable).Assembly);
        services.AddJd2CombinedSchema(jd2CombinedAssembly);

        // Regrind services
        services.AddJd2RegrindSchema();
        services.AddJd2RegrindBehavior();

        // Shotgun Revolver services
        services.AddJd2ShotgunRevolverBehavior();

        // Shotgun Pump services
        services.AddJd2ShotgunPumpBehavior();

        // Shotgun Truck services
        services.AddJd2ShotgunTruckBehavior();

        // Shotgun Pistol services
        services.AddJd2ShotgunPistolBehavior();

        // Sortrite services
        services.AddJd2Sortrite();

        // Optics services
        services.AddJd2Optics();

        services.AddJd2MppUltimate();
        services.AddJd2MppUltimateBehavior();

        // Runtimes
        services.AddJd2SortriteRuntime();
        services.AddJd2OpticsRuntime();
        services.AddJd2RegrindRuntime();
        services.AddJd2ShotgunRevolverRuntime();
        services.AddJd2ShotgunPumpRuntime();
        services.AddJd2ShotgunTruckRuntime();
        services.AddJd2ShotgunPistolRuntime();
        services.AddJd2MppUltimateRuntime();

        services.AddJd2CoreRuntimes();
        services.AddJd2RuntimesAll();

        services.AddJd2MastechPacio12000APR();
        services.AddJd2PrintServer();
        services.AddJd2PrintServerBoot();

        // Min machines
        services.AddSingleton<IMinMachineService, MinMachineService>();
        services.AddHostedService<MinMachineBootstrapHost>();

        // M50 database init
        services.AddJd2M50Database();

        // SCADA poller service and REST API endpoint
        services.AddJd2ScadaPollerService();
        services.AddJd2ScadaApi();

        // Manual operations service
        services.AddJd2ManualOperationsIoService();

        // Equipment display editing service
        services.AddJd2EquipmentDisplayService();

        // Force monotonic scaling (no snap-to-smaller factors)
        services.AddJd2RuntimeUi(opt =>
        {
            // With quantizing off, scaling moves in 0.001 steps up to 10x instead of snapping to
            // coarser factors. For example, 1.237 stays 1.237.
            opt.RuntimeUiScaling.QuantizeFactorsMode = ContentScalerQuantizeFactorsMode.Off;
            opt.RuntimeUiScaling.Step = 0.001d;
            opt.RuntimeUiScaling.MaxFactor = 10d;

            // Dev default (UI sandbox assumes this in runtime selection)
            opt.PreferSortRuntime = true;
        });

        // The provider is built only once. Registrations added after this point are not seen by
        // anything resolved from sp.
        var sp = services.BuildServiceProvider();

        // ---------------------------------------------------------------------
        // Apply schema, bootstrap settings, and start first available runtime
        // ---------------------------------------------------------------------
        using (var scope = sp.CreateScope())
        {
            // One scope covers all three startup steps, so scoped services are shared between them
            // and disposed together afterwards.
            var ct = CancellationToken.None;

            // 1) Apply combined Solsarel migrations (including M50 batch assets if included in assembly scan)
            var solsarel = scope.ServiceProvider.GetRequiredService<IJd2MigrationService>();
            // Migrations run to completion before any seeding, because the settings bootstrapper
            // and machine service below write to tables the migrations create. The call blocks the
            // UI thread, and CancellationToken.None means it cannot be cut short.
            solsarel.MigrateUpAsync(ct).GetAwaiter().GetResult();

            // 2) Bootstrap machine settings
            var bootstrap = scope.ServiceProvider.GetRequiredService<ISortRuntimeSettingsBootstrapper>();
            bootstrap.EnsureSeededAsync().GetAwaiter().GetResult();

            // 3) Ensure any machines missing SortRuntimeSettings get defaults seeded
            if (scope.ServiceProvider.GetService<IMinMachineService>() is { } minMachines)
            {
                minMachines.EnsureAllAsync().GetAwaiter().GetResult();
            }
        }

        var bootUi = sp.GetRequiredService<IBootUiService>();
        bootUi.ShowIfConfigured();

        var services1 = sp.GetRequiredService<IRuntimeScreenService>();
        // The watcher is created here but stays inactive until Arm is called below.
        var watcher = IdleAppActivityService.StartDefault(services1, sp);

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var desktopLifetime = desktop;

            // Arm idle watcher after the real shell is active
            if (desktopLifetime.MainWindow is MainWindow mainWindow)
            {
                mainWindow.Opened += (_, _) =>
                {
                    watcher.Arm();
                };
            }
            else
            {
                watcher.Arm();
            }

            // Stop on shutdown
            desktopLifetime.Exit += (_, _) =>
            {
                // The watcher is disposed on lifetime Exit, so it stops with the application.
                watcher.Dispose();
            };
        }

        // Create MainWindow with sp and ensure it is displayed (single creation).
        var bootstrapWindow = new MainWindow(sp);
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime bootstrapDesktop)
        {
            bootstrapDesktop.MainWindow = bootstrapWindow;
            // Show is called explicitly after MainWindow is assigned, so the window is visible
            // before the runtime starts below.
            bootstrapWindow.Show();
        }

        try
        {
            var logger = sp.GetService<ILogger<App>>();
            var runtimeMgr = sp.GetService<IRuntimeSupervisor>();
            var all = sp.GetServices<IRuntimeEntryPoint>().ToList();
            // Machine index 0 gives the runtime id used to pick the sort entry from the registered
            // entry points when the catalog lookup yields nothing.
            var sortName = MachineRuntimeHelpers.GetCanonicalRuntimeIdForMachine(0);
            var sortEntry = GlobalRuntimeCatalog.Single<Solsarel.M50.Runtimes.SortrockRuntimeEntryPoint>();

            const string key = "SOLSAREL_M50_DESIGNER_DISABLE_RUNTIMES";
            var disabled = Environment.GetEnvironmentVariable(key);

            // Only "1" or "true", in any case, disables startup. An unset variable or any other
            // value lets the runtime start.
            if (string.Equals(disabled, "1", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(disabled, "true", StringComparison.OrdinalIgnoreCase))
            {
                logger?.LogInformation(
                    "BOOT: Runtime startup disabled via {Key}={Val} (Avalonia Designer or safe-mode).",
                    key, disabled);
            }
            else
            {
                // The catalog lookup is tried first. The registered entry points are only listed
                // and searched when it returns null.
                if (sortEntry is not null)
                {
                    logger?.LogInformation("BOOT: SortRuntimeEntryPoint resolved directly.");
                }
                else if (all.Count > 0)
                {
                    logger?.LogInformation("BOOT: found {Count} IRuntimeEntryPoint registrations:", all.Count);
                    foreach (var ep in all)
                    {
                        logger?.LogInformation(" - {Typ}", ep.GetType().FullName ?? ep.GetType().Name);
                    }

                    // The RuntimeId match ignores case. The "as" cast leaves sortEntry null when
                    // the matching entry is not a SortrockRuntimeEntryPoint, which then lands in
                    // the error branch below.
                    if (sortEntry is null)
                        sortEntry = all.FirstOrDefault(ep =>
                                        string.Equals(ep.RuntimeId, sortName, StringComparison.OrdinalIgnoreCase))
                                    as Solsarel.M50.Runtimes.SortrockRuntimeEntryPoint;
                }
                else
                {
                    logger?.LogWarning("BOOT: no IRuntimeEntryPoint registrations found.");
                }

                if (sortEntry is null)
                {
                    logger?.LogError(
                        "BOOT: No runtime entry points registered, and direct resolve failed. " +
                        "Runtime will NOT start.");
                }
                else if (runtimeMgr is null)
                {
                    logger?.LogError("BOOT: IRuntimeManager not registered; cannot start runtime.");
                }
                else
                {
                    logger?.LogInformation("BOOT: Starting first runtime: {Name} ({Id})", sortEntry.DisplayName,
                        sortEntry.RuntimeId);

                    var runtime = sortEntry.Start(sp);
                    // Apply the current active workspace (restored by F2100 behavior step or default)
                    if (runtime is Solsarel.M50.Runtimes.SortrockRuntime sr &&
                        Application.Current is Solsarel.M50.Desktop.Services.ISortAppApplication sapp)
                    {
                        sr.Ui.SetActiveWorkspace(sapp.Api.ActiveWorkspaceName);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The logger is resolved again because the one from the try block is out of scope
            // here. The catch keeps a failed runtime start from taking down the window already
            // shown.
            var logger = sp.GetService<ILogger<App>>();
            logger?.LogError(ex, "BOOT: Unhandled exception while starting runtime.");
        }

        // The base call comes last, after the window is assigned and the runtime startup has been
        // attempted.
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Switches the application's active runtime by stopping the current runtime (if present) and starting the selected IRuntimeEntryPoint.
    /// </summary>
    /// <param name="sp">Service provider used to resolve runtime services.</param>
    /// <param name="entryPoint">The runtime entry point to start; if null the call is ignored.</param>
    private static void SwitchRuntime(IServiceProvider sp, IRuntimeEntryPoint? entryPoint)
    {
        var logger = sp.GetService<ILogger<App>>();
        var runtimeMgr = sp.GetService<IRuntimeSupervisor>();

        if (entryPoint is null)
        {
            logger?.LogWarning("BOOT: Runtime switch requested but entryPoint was null.");
            return;
        }

        if (runtimeMgr is null)
        {
            logger?.LogError("BOOT: IRuntimeManager not registered; cannot switch runtime.");
            return;
        }

        try
        {
            // The current runtime is stopped, synchronously, before the new one starts, so two
            // runtimes never run at once. A failure in either step is logged and not rethrown.
            if (runtimeMgr.Current is not null)
            {
                logger?.LogInformation("BOOT: Stopping current runtime...");
                runtimeMgr.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
            }

            logger?.LogInformation("BOOT: Starting selected runtime: {Name} ({Id})", entryPoint.DisplayName,
                entryPoint.RuntimeId);
            entryPoint.Start(sp);
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "BOOT: Failed to switch runtime.");
        }
    }

    /// <summary>
    /// Configures Serilog logging targets and minimum levels and creates the console and rolling file loggers.
    /// </summary>
    /// <remarks>
    /// The console uses a colored output template.
    /// The file logger writes rolling daily logs (~10 MB) under an LTS\Logs directory and enforces a retained file count of 50.
    /// </remarks>
    private static void SetupLogging()
    {
        var console = new LoggerConfiguration()
            .MinimumLevel.Override("Avalonia", LogEventLevel.Error)
            .MinimumLevel.Override("DataEndpoints", LogEventLevel.Debug)
            .MinimumLevel.Override("Solsarel.Data", LogEventLevel.Information)
            .Enrich.FromLogContext()
            .Enrich.WithThreadId() // <-- explicit enricher
            .WriteTo.Console(
                outputTemplate:
                "[{Timestamp:HH:mm:ss} {Level:u3}] t={ThreadId}:{ThreadName} {SourceContext}{NewLine}    {Message:lj}{NewLine}{Exception}",
                theme: Serilog.Sinks.SystemConsole.Themes.AnsiConsoleTheme.Code
            )
            .CreateLogger();
        // Files roll at midnight or at 10,000,000 bytes, whichever comes first. Size-rolled files
        // count toward the limit of 50, so the retained files stay at about 500 MB at most, and a
        // busy day shortens the history kept.
        var file = new LoggerConfiguration()
            .MinimumLevel.Override("Avalonia", LogEventLevel.Error)
            .MinimumLevel.Override("DataEndpoints", LogEventLevel.Debug)
            .MinimumLevel.Override("Solsarel.Data", LogEventLevel.Information)
            .Enrich.FromLogContext()
            .Enrich.WithThreadId() // <-- explicit enricher
            .WriteTo.File(
                Path.Combine(Config.BasePath, @"LTS\Logs\M50-BASE-LTS-LOGS.txt"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 50,
                rollOnFileSizeLimit: true,
                fileSizeLimitBytes: 10_000_000,
                outputTemplate:
                "[{Timestamp:yyyy-MM-dd HH:mm:ss} {Level:u3}] t={ThreadId}:{ThreadName} {SourceContext}{NewLine}    {Message:lj}{NewLine}{Exception}"
            )
            .CreateLogger();

        // Both the console and file loggers are passed to this factory, so the handler-resolver
        // logger writes to both with their overrides.
        var loggerFactory = LoggerFactory.Create(b => b
            .AddSerilog(console.ForContext<Microsoft.Extensions.Logging.ILogger>())
            .AddSerilog(file.ForContext<Microsoft.Extensions.Logging.ILogger>()));
        // ServiceProviderHost keeps this logger in a static, under the category "HandlerResolver".
        ServiceProviderHost.Logger = loggerFactory.CreateLogger("HandlerResolver"); // <- logger for the handler resolver
    }

    /// <summary>
    /// Sets up the SQLite database configuration and ensures required directories exist.
    /// </summary>
    private static void SetupRallaniaDatabase()
    {
        // linq2db reads DefaultSettings globally, so this must be set before the first
        // DataConnection is opened, which happens during migrations in
        // OnFrameworkInitializationCompleted.
        DataConnection.DefaultSettings = new MySettings();

        var logDir = Path.Combine(Config.BasePath, @"LTS\Logs");
        if (!Directory.Exists(logDir))
            Directory.CreateDirectory(logDir);

        // The database directory has to exist before linq2db opens the database file in it.
        var sqlDir = Path.Combine(Config.BasePath, @"Database");
        if (!Directory.Exists(sqlDir))
            Directory.CreateDirectory(sqlDir);

        // This path is fixed and absolute, unlike the others, so it does not follow
        // Config.BasePath.
        var regrindFeedDir = @"C:\Scale\data\";
        if (!Directory.Exists(regrindFeedDir))
        {
            Directory.CreateDirectory(regrindFeedDir);
        }
    }
}
