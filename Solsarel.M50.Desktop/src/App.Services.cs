/*
 * Builds the app's startup configuration. It loads or creates the settings file and fills in
 * default sections, then registers logging, serial communication, data, background and UI services
 * in the dependency-injection container. LoadApplicationSettings must run before
 * ConfigureServices, because ConfigureServices throws when _applicationSettings is null and the
 * serial setup reads SerialConfig from it. The serial setup picks either a simulated or a real
 * packet endpoint, wraps it in a transaction endpoint and passes that to Cs9010Service, which
 * BendProgramController in turn receives. The update manager is built on first resolve and is
 * either the full or the debug implementation, chosen by _debugAppUpdatesMode.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Solsarel.Core.Configuration;
using Solsarel.Core.DependencyInjection;
using Solsarel.Core.Dialog;
using Solsarel.Core.Extensions;
using Solsarel.Core.Files;
using Solsarel.M50.Desktop.Configuration;
using Solsarel.M50.Desktop.Tech;
using Solsarel.M50.Desktop.ViewModels;
using Solsarel.Data;
using Solsarel.Data.Configuration;
using Solsarel.Industrial.Bus.Drivers;
using Solsarel.Industrial.Bus.Serial;
using Solsarel.Gui.Avalonia;
using System.Text.Json;
using LinqToDB.DataProvider.SQLite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using Solsarel.Core.Updates;
using System.Net.Http;
using SkiaSharp;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System;
using System.Collections;
using Avalonia.Interactivity;
using System.Collections.Frozen;
using Solsarel.Core.Updates.Maintenance;
using Solsarel.M50.Desktop.Bender;
using Solsarel.M50.Desktop.Drivers;
using Solsarel.M50.Desktop.ViewModels.Dialogs;
using Solsarel.Domain.MaterialProfiles;
using Microsoft.Extensions.Options;
using Solsarel.M50.Desktop.Machine;
using Svg.Skia;
namespace Solsarel.M50.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Loads settings from the file found for "appsettings", or creates an empty settings object
    /// when loading gives null. It then fills each missing section with defaults and writes the
    /// file once more if any section was added.
    /// </summary>
    private void LoadApplicationSettings(IFileSystemPathProvider systemPathProvider)
    {
        var appSettingsHandler = new ApplicationSettingsFileHandler(_scopedTypeFinder)
        {
            ApplicationSettingsFilePath = systemPathProvider.GetPathForFile("appsettings").Path
        };
        
        // Recovery is read from the same handler right after Load, so it reflects this load
        // attempt.
        _applicationSettings = appSettingsHandler.Load();
        _settingsRecovery = appSettingsHandler.Recovery;
       
        // A null load result is replaced and saved at once, so the file exists before sections are
        // added; every section check below then fires.
        if (_applicationSettings == null)
        {
            _applicationSettings = new ApplicationSettings();
            appSettingsHandler.Save(_applicationSettings);
        }

        // Collects whether any section was added, so the file is written at most once here rather
        // than once per section.
        var shouldSave = false;

        if (_applicationSettings.Get<SerialConfig>() == null)
        {
            _applicationSettings.Update(LoadDefaultSerialSettings(null));
            shouldSave = true;
        }
        
        if (_applicationSettings.Get<SpindleEncoderSettings>() == null)
        {
            _applicationSettings.Update(LoadDefaultSpindleEncoderSettings(null));
            shouldSave = true;
        }

        if (_applicationSettings.Get<DbConfig>() == null)
        {
            // The database default is the only one that needs the path provider, to locate the
            // "db" file.
            _applicationSettings.Update(LoadDefaultDatabaseSettings(null, systemPathProvider));
            shouldSave = true;
        }
        
        if (_applicationSettings.Get<PumpSettings>() == null)
        {
            _applicationSettings.Update(LoadDefaultPumpSettings(null));
            shouldSave = true;
        }

        if (_applicationSettings.Get<UserConfig>() == null)
        {
            _applicationSettings.Update(LoadDefaultUserSettings(null));
            shouldSave = true;
        }

        // UpdateConfig is added with its own defaults but does not set shouldSave, so adding only
        // this section causes no write here.
        if (_applicationSettings.Get<UpdateConfig>() == null)
        {
            _applicationSettings.Update(new UpdateConfig());
        }
        
        if (shouldSave)
        {
            appSettingsHandler.Save(_applicationSettings);
        }

        // Attached after the saves above, so those saves go straight through appSettingsHandler
        // and not through SaveHandler.
        _applicationSettings.SaveHandler = appSettingsHandler;
    }

    /// <summary>
    /// Sets defaults on the given object, or on a new one when null. Lengths are shown as fractions
    /// in 32nds, with 3 decimal places, and bends advance automatically.
    /// </summary>
    private UserConfig LoadDefaultUserSettings(UserConfig? userConfig)
    {
        userConfig ??= new UserConfig();
        userConfig.UseFractionalLength = true;
        userConfig.LengthDecimalPlaces = 3;
        userConfig.FractionalBase = 32;
        userConfig.AutomaticallyAdvanceBend = true;
        // Tube lock required angle default: 100°.
        userConfig.LockRequiredAngle = 100.0;
        
        return userConfig;
    }

    /// <summary>
    /// True only on Linux when a file exists at RpiDefaultComPort, the same test
    /// LoadDefaultSerialSettings uses to pick the fast port.
    /// </summary>
    private bool IsRaspberryPi()
    {
        return OperatingSystem.IsLinux() &&
               File.Exists(RpiDefaultComPort);
    }
    
    /// <summary>
    /// Picks the port by platform. On Linux with RpiDefaultComPort present it uses that port at
    /// 3000000 baud. On other Linux systems it uses LinuxDefaultComPort at 921600. Everywhere else
    /// it uses COM3 at 921600.
    /// </summary>
    private SerialConfig LoadDefaultSerialSettings(SerialConfig? serialSettings)
    {
        serialSettings ??= new SerialConfig();
        
        var portName = "COM3";
        var baudRate = 921600;

        if (OperatingSystem.IsLinux())
        {
            if (File.Exists(RpiDefaultComPort))
            {
                portName = RpiDefaultComPort;
                baudRate = 3000000;
            }
            else
            {
                portName = LinuxDefaultComPort;
            }
        }
        
        serialSettings.Baud = baudRate;
        serialSettings.PortName = portName;

        return serialSettings;
    }

    /// <summary>
    /// Points the database at SQLite with no collation. The connection string holds the "db" file
    /// path in the form returned by GetTokenizedPath, e.g. "Data Source=&lt;that path&gt;;".
    /// </summary>
    private DbConfig LoadDefaultDatabaseSettings(DbConfig? dbConfig, IFileSystemPathProvider pathProvider)
    {
        dbConfig ??= new DbConfig();
        
        dbConfig.Collation = null;
        dbConfig.DataProviderType = DataProviderType.SqLite;

        var dbPath = pathProvider.GetTokenizedPath(pathProvider.GetPathForFile("db").Path);
        dbConfig.ConnectionString = $"Data Source={dbPath};";

        return dbConfig;
    }

    /// <summary>
    /// Sets no fields: returns the argument unchanged, or a new object with the class's own initial
    /// values.
    /// </summary>
    private SpindleEncoderSettings LoadDefaultSpindleEncoderSettings(SpindleEncoderSettings? spindleEncoderSettings)
    {
        return spindleEncoderSettings ?? new SpindleEncoderSettings();
    }

    /// <summary>
    /// Overwrites the four timing values on the given or new object; the idle-off delay is 120
    /// times the on and off delays.
    /// </summary>
    private PumpSettings LoadDefaultPumpSettings(PumpSettings? pumpSettings)
    {
        pumpSettings ??= new PumpSettings();
        pumpSettings.MotorIdleOffDelay = 180000U;
        pumpSettings.MotorOnDelay = 1500U;
        pumpSettings.MotorOffDelay = 1500U;
        
        
        pumpSettings.ValveInterlockDelay = 50;
        
        return pumpSettings;
    }

    /// <summary>
    /// Settings must already be loaded. Logging is set up first, then serial, because later
    /// registrations resolve ILogger&lt;T&gt; and Cs9010Service.
    /// </summary>
    private void ConfigureServices(IServiceCollection services, M50FileSystemPathProvider pathProvider)
    {
        services.AddSingleton(_scopedTypeFinder);
        // Throws when LoadApplicationSettings has not yet set _applicationSettings.
        services.AddSingleton(_applicationSettings ?? throw new NullReferenceException());
        
        ConfigureLogging(services, pathProvider);
        ConfigureSerialComServices(services);
        ConfigureDataServices(services);
        ConfigureNonGuiServices(services);
        ConfigureUiServices(services);
    }

    private void ConfigureLogging(IServiceCollection services, M50FileSystemPathProvider pathProvider)
    {
        // Logs go in a "logs" folder under the "machine" directory; CreateDirectory does nothing
        // if it already exists.
        var logsDirectory = Path.Combine(pathProvider.GetDirectory("machine").Path, "logs");
        Directory.CreateDirectory(logsDirectory);

        // With daily rolling, Serilog puts a date stamp between "m50-" and ".log", giving one file
        // per day.
        var logPath = Path.Combine(logsDirectory, "m50-.log");
        // Only the exact value "1" turns file logging off; any other value or an unset variable
        // leaves it on.
        var fileLoggingEnabled =
            !string.Equals(Environment.GetEnvironmentVariable("M50_DISABLE_FILE_LOG"), "1", StringComparison.OrdinalIgnoreCase);

        var defaultLogLevel = LogEventLevel.Warning;
        var overrideLogLevel = Environment.GetEnvironmentVariable("M50_LOG_LEVEL");
        var effectiveMinimumLevel = defaultLogLevel;
        string? logLevelWarning = null;
        // Example: M50_LOG_LEVEL=debug parses case-insensitively to Debug. M50_LOG_LEVEL=loud
        // fails to parse, so the level stays Warning and a notice is queued. An unset or blank
        // value keeps Warning with no parse attempt.
        if (!string.IsNullOrWhiteSpace(overrideLogLevel))
        {
            if (Enum.TryParse<LogEventLevel>(overrideLogLevel, ignoreCase: true, out var parsedLevel))
            {
                effectiveMinimumLevel = parsedLevel;
            }
            else
            {
                logLevelWarning =
                    $"M50_LOG_LEVEL='{overrideLogLevel}' is not a valid Serilog LogEventLevel; falling back to {defaultLogLevel}";
            }
        }

        var loggerConfiguration = new LoggerConfiguration()
            .MinimumLevel.Is(effectiveMinimumLevel)
            .Enrich.FromLogContext();

        // The console sink is added only while a debugger is attached and writes on a background
        // worker through the async wrapper.
        if (Debugger.IsAttached)
        {
            loggerConfiguration = loggerConfiguration.WriteTo.Async(c =>
                c.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}"));
        }

        if (fileLoggingEnabled)
        {
            // The sink level is Verbose, but the global minimum still filters first. Files roll
            // daily or at 5 MB, whichever comes first; 14 are kept, and shared mode lets more than
            // one process write the same file.
            loggerConfiguration = loggerConfiguration.WriteTo.File(
                logPath,
                LogEventLevel.Verbose,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 5 * 1024 * 1024,
                shared: true,
                flushToDiskInterval: TimeSpan.FromSeconds(1),
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 14);
        }

        // The global logger must exist before the notices below and before AddSerilog captures it.
        Log.Logger = loggerConfiguration.CreateLogger();

        // Startup notices about the level override are written directly
        // through Serilog.
        if (logLevelWarning != null)
        {
            // Reached when the variable was set but could not be parsed; written at Warning, so it
            // passes the default minimum.
            Log.Warning("{Message}", logLevelWarning);
        }
        else if (overrideLogLevel != null)
        {
            // Written at the effective level itself, so the notice always passes the new minimum.
            // A whitespace-only value lands here too and reports Warning.
            Log.Write(
                effectiveMinimumLevel,
                "Log minimum level overridden by M50_LOG_LEVEL to {Level}",
                effectiveMinimumLevel);
        }

        // Sends every ILogger<T> to Serilog alone. With dispose true the logger is disposed, and
        // so flushed, along with the provider.
        services.AddLogging(builder =>
        {
            builder.ClearProviders();
            builder.AddSerilog(Log.Logger, dispose: true);
        });
    }

    /// <summary>
    /// Registers the machine controllers, profile parsers, file handlers and update services; all
    /// are singletons except the parsers.
    /// </summary>
    private void ConfigureNonGuiServices(IServiceCollection services)
    {
        services.AddSingleton(_ =>
        {
            // The controller gets the same Cs9010Service singleton that ConfigureSerialComServices
            // registers.
            return new BendProgramController(_.GetRequiredService<Cs9010Service>());
        });
        services.AddSingleton<TubeController>();
        services.AddSingleton<LinuxLcdBrightnessController>();
        services.AddSingleton<IProfileFactory, ProfileFactory>();

        // Each parser type found is registered under IProfileParser, so resolving
        // IEnumerable<IProfileParser> gives a new instance of every type.
        foreach (var type in _scopedTypeFinder.Find<IProfileParser>())
        {
            services.AddTransient(typeof(IProfileParser), type);
        }
        
        // Tube files are read and written as indented JSON through the shared IFileService.
        services.AddSingleton<IFileSerializationHandler<Tube>>(sp =>
        {
            return new JsonSerializationFileHandler<Tube>(
                new JsonSerializerOptions { WriteIndented = true },
                sp.GetRequiredService<IFileService>());
        });
        
        services.AddSingleton<IRecentFileManager>(sp =>
        {
            return new Infrastructure.AppSettingsRecentFileManager(
                sp.GetRequiredService<ApplicationSettings>(),
                sp.GetRequiredService<IFileSystemPathProvider>(),
                sp.GetRequiredService<ILogger<Infrastructure.AppSettingsRecentFileManager>>());
        });
        
        // Shared HttpClient for update checks, firmware updates and other
        // outbound network calls.
        services.AddHttpClient();

        // Update services: firmware update service, maintenance tasks, the
        // privileged command runner and the update manager that handles both
        // the HMI app update and the firmware update.
        services.AddSingleton<Solsarel.Core.Updates.IFirmwareUpdateService, Solsarel.M50.Desktop.Drivers.Cs9010FirmwareUpdateService>();

        // PrivilegedCommandRunner is registered as a concrete type so that
        // IPrivilegedCommandRunner and IPackageInstallCoordinator resolve to
        // the same instance.
        services.AddSingleton<Solsarel.Core.Updates.Maintenance.PrivilegedCommandRunner>();
        // Both interfaces forward to the one concrete singleton, so they resolve to the same
        // object.
        services.AddSingleton<Solsarel.Core.Updates.Maintenance.IPrivilegedCommandRunner>(sp =>
            sp.GetRequiredService<Solsarel.Core.Updates.Maintenance.PrivilegedCommandRunner>());
        services.AddSingleton<Solsarel.Core.Updates.Maintenance.IPackageInstallCoordinator>(sp =>
            sp.GetRequiredService<Solsarel.Core.Updates.Maintenance.PrivilegedCommandRunner>());
        // MachineClock gets the runner through the interface, which resolves to that same shared
        // instance.
        services.AddSingleton(sp =>
            new MachineClock(
                sp.GetRequiredService<ApplicationSettings>(),
                sp.GetRequiredService<Solsarel.Core.Updates.Maintenance.IPrivilegedCommandRunner>(),
                sp.GetRequiredService<ILogger<MachineClock>>()));

        services.AddSingleton<Solsarel.Core.Updates.Maintenance.IShutdownInhibitor, Solsarel.Core.Updates.Maintenance.SystemdShutdownInhibitor>();
        // Maintenance tasks are passed to UpdateManager as IEnumerable<IMaintenanceTask>.
        services.AddSingleton<Solsarel.Core.Updates.Maintenance.IMaintenanceTask, Solsarel.Core.Updates.Maintenance.TrybootHelperMaintenanceTask>();
        // Every task registered under IMaintenanceTask reaches UpdateManager in registration order
        // through GetServices.
        services.AddSingleton<Solsarel.Core.Updates.Maintenance.IMaintenanceTask, Solsarel.Core.Updates.Maintenance.PlymouthThemeMaintenanceTask>();
        services.AddSingleton<Solsarel.Core.Updates.Maintenance.IMaintenanceTask, Solsarel.Core.Updates.Maintenance.DesktopDefaultsMaintenanceTask>();
        services.AddSingleton<Solsarel.Core.Updates.Maintenance.IMaintenanceTask, Solsarel.Core.Updates.Maintenance.KernelMaintenanceTask>();
        // KernelCleanupService is registered on its own.
        services.AddSingleton<Solsarel.Core.Updates.Maintenance.KernelCleanupService>();

        // The factory runs once, on first resolve, and reads _debugAppUpdatesMode at that point.
        services.AddSingleton<IUpdateManager>(sp =>
        {
            var firmwareUpdateService = sp.GetRequiredService<Solsarel.Core.Updates.IFirmwareUpdateService>();
            var applicationVersion = sp.GetRequiredService<M50ApplicationVersionInformation>();
            var systemPathProvider = sp.GetRequiredService<IFileSystemPathProvider>();
            var maintenanceTasks = sp.GetServices<Solsarel.Core.Updates.Maintenance.IMaintenanceTask>();

            // Builds the firmware file name from the required version. For example, version
            // "1.4.2" gives "cs9010_1_4_2.henx", stored in the "firmware" directory.
            var requiredFirmwareFileName = "cs9010_" + applicationVersion.RequiredFirmwareVersion.Replace('.', '_') + ".henx";
            var firmwareLocalPath = Path.Combine(
                systemPathProvider.GetDirectory("firmware").Path,
                requiredFirmwareFileName);

            // The full manager also gets the maintenance tasks, shutdown inhibitor and install
            // coordinator, plus the required firmware version and local file path.
            if (!_debugAppUpdatesMode)
            {
                return new UpdateManager(
                    sp.GetRequiredService<ApplicationSettings>(),
                    applicationVersion,
                    sp.GetRequiredService<HttpClient>(),
                    sp.GetRequiredService<IFileService>(),
                    systemPathProvider,
                    sp.GetRequiredService<IDialogService>(),
                    maintenanceTasks,
                    sp.GetRequiredService<Solsarel.Core.Updates.Maintenance.IShutdownInhibitor>(),
                    sp.GetRequiredService<ILogger<UpdateManager>>(),
                    firmwareUpdateService,
                    sp.GetRequiredService<Solsarel.Core.Updates.Maintenance.IPackageInstallCoordinator>())
                {
                    UpdateServerUrl = "https://updates.example",
                    UpdateServerRootPath = "/dist/",
                    ApplicationId = "m50_hmi",
                    DistributionFileName = "dist.json",
                    RequiredFirmwareVersion = applicationVersion.RequiredFirmwareVersion,
                    RequiredFirmwareFilePath = firmwareLocalPath
                };
            }

            // The debug manager uses the same server settings but gets none of the maintenance,
            // shutdown or install services and no required-firmware properties.
            return new Solsarel.Core.Updates.DebugUpdateManager(
                sp.GetRequiredService<ApplicationSettings>(),
                applicationVersion,
                sp.GetRequiredService<HttpClient>(),
                sp.GetRequiredService<IFileService>(),
                systemPathProvider,
                sp.GetRequiredService<IDialogService>(),
                sp.GetRequiredService<ILogger<Solsarel.Core.Updates.DebugUpdateManager>>(),
                firmwareUpdateService)
            {
                UpdateServerUrl = "https://updates.example",
                UpdateServerRootPath = "/dist/",
                ApplicationId = "m50_hmi",
                DistributionFileName = "dist.json"
            };
        });
    }

    /// <summary>
    /// LoadApplicationSettings always adds SerialConfig, so the exception fires only if this runs
    /// before settings are loaded.
    /// </summary>
    private void ConfigureSerialComServices(IServiceCollection services)
    {
        var serialConfig = _applicationSettings?.Get<SerialConfig>();
        if (serialConfig == null)
        {
            throw new Exception("BUG: SerialPortSettings not found");
        }
        
        // Single capture service, shared by the packet endpoints.
        var packetCaptureService = new PacketCaptureService { CaptureEnabled = false };
        // The same instance is registered and also captured by the transaction endpoint factory
        // below, so capture state is shared.
        services.AddSingleton(packetCaptureService);
        
        // The serializer has no state and is shared.
        var packetSerializer = new FramedPacketSerializer(
            0xFE,
            0xFD,
            0xAA,
            [], // Empty array for now.
            2048);

        // Use the simulator in debug modes, or when the configured port does not exist outside the designer.
        if (_debugFirmwareMode || _debugAppUpdatesMode || (!File.Exists(serialConfig.PortName)
                && !SerialPort.GetPortNames().Contains(serialConfig.PortName, StringComparer.OrdinalIgnoreCase)
                && !Avalonia.Controls.Design.IsDesignMode))
        {
            // On Windows a port name like COM3 is not a file, so it is looked up among the
            // available serial port names as well.
            _endpoint = new SimulatedPacketEndpoint(packetSerializer)
            {
                SimulateFirmwareUpdateFailure = _debugSimulateFirmwareFailure
            };
        }
        else
        {
            // 8 data bits, no parity, one stop bit, at the configured baud rate; constructing the
            // SerialPort does not open it.
            var serialPort = new SerialPort(serialConfig.PortName, serialConfig.Baud, Parity.None, 8, StopBits.One);
            _endpoint = new SerialPacketEndpoint<ChecksumPacket>(serialPort, packetSerializer);
        }
        
        // Registered as an instance; the transaction endpoint factory resolves it as
        // IPacketEndpoint<ChecksumPacket>.
        services.AddSingleton(_endpoint);
        
        // Built on first resolve, so the capture subscription is made only then and only once.
        services.AddSingleton<IPacketTransactionEndpoint<ChecksumPacket>>(_ =>
        {
            // This wraps the serial port in a request/response transaction abstraction
            // All Cs9010Service commands are transaction-based, so they can reliably correlate TX/RX.
            var eps = new PacketTransactionEndpoint<ChecksumPacket>(
                _.GetRequiredService<IPacketEndpoint<ChecksumPacket>>(),
                // Correlation key: the first byte of the packet data, or 0 for an empty packet.
                packet =>
                {
                    // Example: data starting 0x12 gives key 0x12. An empty packet gives 0, the
                    // same key as data whose first byte is 0.
                    return packet.PacketData.Length == 0 ? (byte)0 : packet.PacketData[0];
                });
            
            // Subscribe the packet capture service to the transaction endpoint so both TX and RX are captured.
            packetCaptureService.SubscribeTo(eps);
            
            return eps;
        });
        
        // The service's commands go through the transaction endpoint, not the raw endpoint, so
        // replies are matched by key.
        services.AddSingleton(sp =>
        {
            return new Cs9010Service(
                sp.GetRequiredService<IPacketTransactionEndpoint<ChecksumPacket>>(),
                sp.GetRequiredService<ILogger<Cs9010Service>>());
        });
    }
}
