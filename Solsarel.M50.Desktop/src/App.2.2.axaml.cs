using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using global::Avalonia.LinuxFramebuffer;
using global::Avalonia.Markup.Xaml.Styling;
using Solsarel.Core.Bootstrapping;
using Solsarel.Core.Configuration;
using Solsarel.Core.DependencyInjection;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Core.Updates;
using Solsarel.Core.Updates.Maintenance;
using Solsarel.Data;
using Solsarel.Data.Configuration;
using Solsarel.Data.Mapping;
using Solsarel.Data.Migration;
using Solsarel.Domain.Exchange;
using Solsarel.Domain.Exchange.Csv;
using Solsarel.Domain.Exchange.Implementations;
using Solsarel.Domain.Exchange.Tolerance;
using Solsarel.Domain.MaterialProfiles;
using Solsarel.Gui.Avalonia.Desktop;
using Solsarel.Industrial.Bus.Drivers;
using Solsarel.Industrial.Bus.Serial;
using Solsarel.M50.Desktop.Bender;
using Solsarel.M50.Desktop.Backups;
using Solsarel.Data.Mapping.Builder;
using Solsarel.M50.Desktop.Configuration;
using Solsarel.M50.Desktop.Drivers;
using Solsarel.M50.Desktop.Tech;
using Solsarel.M50.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Extensions.Logging;
using FluentMigrator;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Conventions;
using FluentMigrator.Runner.Generators;
using FluentMigrator.Runner.Initialization;
using FluentMigrator.Runner.Processors;
using LinqToDB;

namespace Solsarel.M50.Desktop;

public partial class App : Application
{
    private UserConfig LoadDefaultUserSettings(UserConfig userConfig)
    {
        // Passed-in settings are kept but the fields below are always overwritten. Null gets a
        // fresh instance.
        userConfig ??= new UserConfig();

        userConfig.UseFractionalLength = true;
        userConfig.LengthDecimalPlaces = 3;
        userConfig.FractionalBase = 32;
        userConfig.AutomaticallyAdvanceBend = true;
        userConfig.LockRequiredAngle = 100;

        return userConfig;
    }
    
    /// <summary>
    /// Sniff for the presence of Raspberry Pi's miniuart interface.
    /// </summary>
    private bool IsRaspberryPi()
    {
        return OperatingSystem.IsLinux() && File.Exists(RpiDefaultComPort);
    }

    private SerialConfig LoadDefaultSerialSettings(SerialConfig serialSettings)
    {
        // A null argument gets a new instance. Baud and port are always overwritten with the
        // guessed defaults below.
        serialSettings ??= new SerialConfig();

        // Choose a best-guess default comport to start with.
        var defaultComPort = !OperatingSystem.IsLinux() ? "COM3" : LinuxDefaultComPort;
        var defaultBaud = 921600;

        if (OperatingSystem.IsLinux())
        {
            // This uses the same check as IsRaspberryPi. The mini UART, when present, takes
            // priority over the generic Linux port.
            var rpiMiniUart = File.Exists(RpiDefaultComPort);

            if (rpiMiniUart)
            {
                defaultComPort = RpiDefaultComPort;
                defaultBaud = 3000000;
            }
        }

        serialSettings.Baud = defaultBaud;
        serialSettings.PortName = defaultComPort;
        return serialSettings;
    }

    private DbConfig LoadDefaultDatabaseSettings(DbConfig dbConfig, IFileSystemPathProvider pathProvider)
    {
        // Default settings
        dbConfig ??= new DbConfig();
        // Collation is cleared, so none is set.
        dbConfig.Collation = null;
        dbConfig.DataProviderType = DataProviderType.SQLite;
        
        var dbPath = pathProvider.GetPathForFile("db").Path;
        // The tokenized form of the path goes into the connection string, not the raw path.
        var path = pathProvider.GetTokenizedPath(dbPath);
        dbConfig.ConnectionString = $"Data Source={path};";
        return dbConfig;
    }

    /// <summary>
    /// Unlike the other loaders, this applies no defaults. It only replaces null with a new
    /// instance.
    /// </summary>
    private SpindleEncoderSettings LoadDefaultSpindleEncoderSettings(SpindleEncoderSettings spindleEncoderSettings) => spindleEncoderSettings ?? new SpindleEncoderSettings();

    private PumpSettings LoadDefaultPumpSettings(PumpSettings pumpSettings)
    {
        // Default settings for pump.
        pumpSettings ??= new PumpSettings();
        // The values are in milliseconds: 180000 ms = 3 minutes and 1500 ms = 1.5 seconds. The
        // interlock delay is in ticks.
        pumpSettings.MotorIdleOffDelay = 180000; // 3 minutes
        pumpSettings.MotorOnDelay = 1500; // 1.5 seconds
        pumpSettings.MotorOffDelay = 1500; // 1.5 seconds
        pumpSettings.ValveInterlockDelay = 50; // 50 ticks
        
        return pumpSettings;
    }

    private void ConfigureServices(IServiceCollection services, M50FileSystemPathProvider pathProvider)
    {
        services.AddSingleton(_scopedTypeFinder);
        // Settings must be loaded before services are configured. A null value stops start-up
        // here.
        services.AddSingleton(_applicationSettings ?? throw new NullReferenceException());

        ConfigureLogging(services, pathProvider);
        ConfigureSerialComServices(services);
        ConfigureDataServices(services);
        ConfigureNonGuiServices(services);
        ConfigureUiServices(services);
    }
    
    private void ConfigureLogging(IServiceCollection services, M50FileSystemPathProvider pathProvider)
    {
        // Step 0: Ensure the destination folder exists before Serilog's file
        // sink touches it. Without this, a fresh install (or a layout where
        // the folder hasn't been pre-created) makes the File sink emit a
        // SelfLog warning at startup and silently drop every log entry.
        var logFolder = Path.Combine(pathProvider.GetDirectory("machine").Path, "logs");
        Directory.CreateDirectory(logFolder);
        // With daily rolling, Serilog puts the date, and a sequence number on size rollover,
        // between "m50-" and ".log".
        var fileLogPath = Path.Combine(logFolder, "m50-.log");

        // Step 1: Flip-off-while-debugging switch.
        //   M50_DISABLE_FILE_LOG=1   -> skip the File sink for this run only.
        var fileSinkEnabled = !string.Equals(
            Environment.GetEnvironmentVariable("M50_DISABLE_FILE_LOG"),
            "1",
            StringComparison.OrdinalIgnoreCase);

        // Step 1.5: Env-driven log-level override. Lets anyone running from
        // a shell drop into Debug / Verbose for a single run without
        // rebuilding:
        //   M50_LOG_LEVEL=Verbose dotnet run
        //   M50_LOG_LEVEL=Debug dotnet run --project ...
        // If the env var is unset or unparseable the level stays at Information.
        var envMinLevel = LogEventLevel.Information;
        var envLevelText = Environment.GetEnvironmentVariable("M50_LOG_LEVEL");
        LogEventLevel resolvedEnvMinLevel = envMinLevel;
        string envLevelWarning = null;
        if (!string.IsNullOrWhiteSpace(envLevelText))
        {
            // Enum.TryParse also accepts numeric text, so "0" resolves to Verbose. It also accepts
            // numbers that match no named level.
            if (Enum.TryParse<LogEventLevel>(envLevelText, ignoreCase: true, out var parsed))
            {
                resolvedEnvMinLevel = parsed;
            }
            else
            {
                envLevelWarning =
                    $"M50_LOG_LEVEL='{envLevelText}' is not a valid Serilog LogEventLevel; falling back to {envMinLevel}";
            }
        }

        // Step 2: Build the Serilog logger from our configuration
        var loggerConfig = new LoggerConfiguration()
            .MinimumLevel.Is(resolvedEnvMinLevel)
            // Enrich every log entry from the log context
            .Enrich.FromLogContext();

        // Step 2b: Console sink, only while a debugger is attached. It goes
        // async so the main dispatcher thread doesn't pay for rendering on
        // every log entry.
        if (Debugger.IsAttached)
        {
            loggerConfig = loggerConfig.WriteTo.Async(c => c.Console(
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}"));
        }

        // Step 2c: Add the persistent File sink with daily and size-capped rollover.
        //   - 5 MB per file, 14-file cap
        //   - shared: true -> the log file may be written by several processes
        //   - flushed to disk every second
        if (fileSinkEnabled)
        {
            // 5 * 1024 * 1024 = 5,242,880 bytes per file. The 14-file cap counts both daily and
            // size-triggered files together.
            const long defaultFileLogMaxBytes = 5L * 1024 * 1024;  // 5 MB
            const int  defaultFileLogRetain   = 14;

            loggerConfig = loggerConfig.WriteTo.File(
                fileLogPath,
                restrictedToMinimumLevel: LogEventLevel.Verbose,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: defaultFileLogMaxBytes,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: defaultFileLogRetain,
                buffered: false,
                shared: true,
                flushToDiskInterval: TimeSpan.FromSeconds(1),
                rollingInterval: RollingInterval.Day);
        }

        // Log.Logger is assigned before any other registration step runs, so later setup code can
        // log.
        Log.Logger = loggerConfig.CreateLogger();

        // Surface a single warning if the override value was unparseable so
        // a typo doesn't silently leave the level unchanged.
        if (envLevelWarning != null)
        {
            Log.Warning("{Message}", envLevelWarning);
        }
        else if (envLevelText != null)
        {
            Log.Write(resolvedEnvMinLevel, "Log minimum level overridden by M50_LOG_LEVEL to {Level}", resolvedEnvMinLevel);
        }

        services.AddLogging(builder =>
        {
            // Only Serilog remains as a provider, so ILogger output goes to the same sinks as the
            // static Log calls.
            builder.ClearProviders();
            // With dispose set, the logger is flushed and closed when the service provider is
            // disposed, including the async console sink.
            builder.AddSerilog(Log.Logger, dispose: true);
        });
    }

    private void ConfigureNonGuiServices(IServiceCollection services)
    {
        // This depends on Cs9010Service, which ConfigureSerialComServices registers.
        services.AddSingleton(sp => new BendProgramController(sp.GetRequiredService<Cs9010Service>()));
        services.AddSingleton<TubeController>();
        services.AddSingleton<LinuxLcdBrightnessController>();
        services.AddSingleton<IProfileFactory, ProfileFactory>();

        // Load all profile parsers that we can find in scoped scenario.
        foreach (var parserType in _scopedTypeFinder.Find<IProfileParser>(true))
        {
            // Each parser is registered as transient. Resolving IEnumerable<IProfileParser> yields
            // a fresh instance of every type found.
            services.AddTransient(typeof(IProfileParser), parserType);
        }
        services.AddSingleton<IFileSerializationHandler<Tube>>(sp => new JsonSerializationFileHandler<Tube>(new JsonSerializerOptions()
        {
            WriteIndented = true
        }, sp.GetRequiredService<IFileService>()));
        services.AddSingleton<IRecentFileManager>(sp => new AppSettingsRecentFileManager(sp.GetRequiredService<ApplicationSettings>(), sp.GetRequiredService<IFileSystemPathProvider>(), sp.GetRequiredService<ILogger<AppSettingsRecentFileManager>>()));

        services.AddHttpClient();

        // --- M50 HMI Update Manager ---
        services.AddSingleton<IFirmwareUpdateService, global::Solsarel.M50.Desktop.Drivers.Cs9010FirmwareUpdateService>();

        services.AddSingleton<IPrivilegedCommandRunner, PrivilegedCommandRunner>();
        services.AddSingleton<IShutdownInhibitor, SystemdShutdownInhibitor>();

        // Maintenance tasks. Adding a new task: create the class implementing IMaintenanceTask, register it here.
        services.AddSingleton<IMaintenanceTask, PlymouthThemeMaintenanceTask>();
        services.AddSingleton<IMaintenanceTask, TrybootHelperMaintenanceTask>();
        services.AddSingleton<IMaintenanceTask, KernelMaintenanceTask>();
        services.AddSingleton<KernelCleanupService>();

        services.AddSingleton<IUpdateManager>(sp =>
        {
            var firmwareUpdateService = sp.GetRequiredService<IFirmwareUpdateService>();
            var versionInformation = sp.GetRequiredService<M50ApplicationVersionInformation>();
            var pathProvider = sp.GetRequiredService<IFileSystemPathProvider>();
            // The tasks come from every IMaintenanceTask registration above, so adding a task
            // there is enough for it to reach the manager.
            var maintenanceTasks = sp.GetServices<IMaintenanceTask>();

            // Firmware file name carries the required version with dots replaced by underscores.
            var firmwareFileName = "cs9010_" + versionInformation.RequiredFirmwareVersion.Replace('.', '_') + ".henx";
            var firmwareFilePath = Path.Combine(pathProvider.GetDirectory("firmware").Path, firmwareFileName);
            IUpdateManager updateManager;
            if (_debugAppUpdatesMode)
            {
                    // The debug manager gets no maintenance tasks and no shutdown inhibitor. It
                    // also gets no required firmware version or firmware path.
                    updateManager = new DebugUpdateManager(sp.GetRequiredService<ApplicationSettings>(), versionInformation,
                            sp.GetRequiredService<HttpClient>(),
                            sp.GetRequiredService<IFileService>(),
                            pathProvider,
                            sp.GetRequiredService<IDialogService>(),
                            sp.GetRequiredService<ILogger<DebugUpdateManager>>(),
                            firmwareUpdateService)
                    {
                        UpdateServerUrl = "https://updates.example",
                        UpdateServerRootPath = "/dist/",
                        ApplicationId = "m50_hmi",
                        DistributionFileName = "dist.json",
                    };
            }
            else
            {
                updateManager = new Solsarel.Core.Updates.UpdateManager(sp.GetRequiredService<ApplicationSettings>(), versionInformation,
                    sp.GetRequiredService<HttpClient>(),
                    sp.GetRequiredService<IFileService>(),
                    pathProvider,
                    sp.GetRequiredService<IDialogService>(),
                    maintenanceTasks,
                    sp.GetRequiredService<IShutdownInhibitor>(),
                    sp.GetRequiredService<ILogger<Solsarel.Core.Updates.UpdateManager>>(),
                    firmwareUpdateService)
                {
                    UpdateServerUrl = "https://updates.example",
                    UpdateServerRootPath = "/dist/",
                    ApplicationId = "m50_hmi",
                    DistributionFileName = "dist.json",
                    RequiredFirmwareVersion = versionInformation.RequiredFirmwareVersion,
                    RequiredFirmwareFilePath = firmwareFilePath
                };
            }
            return updateManager;
        });
    }

    private void ConfigureSerialComServices(IServiceCollection services)
    {
        var serialSettings = _applicationSettings?.Get<SerialConfig>();

        if (serialSettings == null)
        {
            // Application settings must already hold a SerialConfig. Registration stops here
            // rather than building a port with no name.
            throw new Exception("BUG: SerialPortSettings not found");
        }

        var packetCaptureService = new PacketCaptureService();
        packetCaptureService.CaptureEnabled = false;
        services.AddSingleton(packetCaptureService);

        // Every endpoint, simulated or real, shares this one framer instance, so both sides frame
        // packets the same way.
        IPacketSerializer<ChecksumPacket> framer = new FramedPacketSerializer((byte)0xFE, (byte)0xfd, (byte)0xAA, Array.Empty<byte>(), 2048);

        // The link is simulated in either debug mode, or when the configured port is neither an
        // existing file nor an available serial port name. Design mode is excluded from this check
        // so the designer does not switch to simulation.
        if (_debugFirmwareMode || _debugAppUpdatesMode
            || (!(File.Exists(serialSettings.PortName) || SerialPort.GetPortNames().Contains(serialSettings.PortName, StringComparer.OrdinalIgnoreCase))
                && !Avalonia.Controls.Design.IsDesignMode)) // Simulate if comport cannot be found and not in Design mode
        {
            var simulatedEndpoint = new SimulatedPacketEndpoint(framer);
            if (_debugSimulateFirmwareFailure)
            {
                simulatedEndpoint.SimulateFirmwareUpdateFailure = true;
            }
            _endpoint = simulatedEndpoint;
        }
        else
        {
            // Use the real thing.
            var port = new SerialPort(serialSettings.PortName, serialSettings.Baud, Parity.None, 8, StopBits.One);
            _endpoint = new SerialPacketEndpoint<ChecksumPacket>(port, framer);
        }

        // One endpoint instance is registered here, and the transaction endpoint and Cs9010Service
        // both work through it.
        services.AddSingleton(_endpoint);
        services.AddSingleton<IPacketTransactionEndpoint<ChecksumPacket>>(sp =>
        {
            // Transactions are correlated by the first payload byte (0 for an empty payload).
            var packetTransaction = new PacketTransactionEndpoint<ChecksumPacket>(
                sp.GetRequiredService<IPacketEndpoint<ChecksumPacket>>(),
                packet => packet.PacketData.Length > 0 ? packet.PacketData[0] : (byte)0);
            
            // Capture attaches when the transaction endpoint is first resolved from the container,
            // not at registration. It stays off until CaptureEnabled is set.
            packetCaptureService.SubscribeTo(packetTransaction);
            return packetTransaction;
        });
        services.AddSingleton(sp => new Cs9010Service(sp.GetRequiredService<IPacketTransactionEndpoint<ChecksumPacket>>(), sp.GetRequiredService<ILogger<Cs9010Service>>()));
    }

    private void ConfigureDataServices(IServiceCollection services)
    {
        // Both the interface and the concrete type resolve to the same manager instance.
        services.AddSingleton(typeof(IDbDataProviderManager), _dbDataProviderManager);
        services.AddSingleton(_dbDataProviderManager);
        
        services.AddTransient(typeof(IRepository<>), typeof(EntityRepository<>));

        // The Lazy wraps an instance resolved right away, so IVersionLoader is built when the Lazy
        // is, not on first use.
        services.AddTransient(p => new Lazy<IVersionLoader>(p.GetRequiredService<IVersionLoader>()));

        // Set up migration framework with all migrations available
        var migrationAsms = _scopedTypeFinder.Find<ForwardOnlyMigration>(true).Select(t => t.Assembly).Distinct().ToArray();
        services
            .AddFluentMigratorCore()
            .AddScoped<IProcessorAccessor, DbProcessorAccessor>()
            .AddScoped<IGeneratorAccessor, DbGeneratorAccessor>()
            .AddScoped<IConnectionStringAccessor>(_ => _dbDataProviderManager.DbSettings
                                                       ?? throw new Exception("Settings cannot be null when requesting connection string"))
            .AddScoped<IMigrationManager, FluentMigratorMigrationManager>()
            .AddSingleton<IConventionSet, DbConventionSet>()
            .ConfigureRunner(rb => rb
                .WithVersionTable(new MigrationVersionInfo())
                .AddSQLite()
                .AddPostgres()
                .ScanIn(migrationAsms).For.Migrations());

        services.AddOptions<GeneratorOptions>().Configure(
            o =>
            {
                // STRICT mode makes the generator fail on unsupported operations rather than skip
                // them.
                o.CompatibilityMode = CompatibilityMode.STRICT;
            });

        // Mapping
        services.AddSingleton<IEntityBuilderFactory, EntityBuilderFactory>(x => new EntityBuilderFactory(x));
        // This registers entity builder services for the types the scoped type finder discovers.
        EntityBuilderFactory
            .ConfigureEntityBuilderServices(_scopedTypeFinder, services);
        
        // Served by domain services
        services.AddTransient<IDieSetService, DieSetService>();
        services.AddTransient<IMaterialProfileService, MaterialProfileService>();
        services.AddTransient<IMaterialService, MaterialService>();
        services.AddTransient<ICategoryService, CategoryService>();
        services.AddTransient<IFavoriteService, FavoriteService>();
        services.AddSingleton<INaturalKeyCanonicalizer, DefaultNaturalKeyCanonicalizer>();
        // CSV contract layer (identity-keying, per-aggregate tolerance).
        services.AddSingleton<MaterialTolerance>();
        services.AddSingleton<MaterialProfileTolerance>();
        services.AddSingleton<DieSetTolerance>();
        services.AddSingleton<IPhysicalEquivalenceComparer, DefaultPhysicalEquivalenceComparer>();
        services.AddSingleton<IEntityCsvContractService, EntityCsvContractService>();
        services.AddTransient<IEntityCsvPersistenceService, EntityCsvPersistenceService>();
        services.AddTransient<IBackupListReader, BackupListReader>();
        services.AddTransient<IAutoBackupService, AutoBackupService>();
        services.AddTransient<IAutoBackupListReader, AutoBackupListReader>();
    }
}
