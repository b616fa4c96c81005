/*
 * Starts and stops the Avalonia desktop application. Initialize loads the XAML and the version
 * information. OnFrameworkInitializationCompleted then reads the command-line flags, registers
 * data paths, applies any pending backup restore, loads the settings, builds the service provider
 * and creates the main window. It also starts background work for the debug and preview modes and
 * for the firmware check. If setup throws, an empty fallback window is shown and the error is
 * logged as fatal. The shutdown handler cancels the first request, runs cleanup on the UI thread,
 * disconnects the endpoint in the background and then asks for shutdown again; the `_shuttingDown`
 * flag lets that second request through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Serilog;
using Solsarel.Core;
using Solsarel.Core.Configuration;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Core.Navigation;
using Solsarel.Core.Updates;
using Solsarel.Core.DependencyInjection;
using Solsarel.Data.Configuration;
using Solsarel.Industrial.Bus.Configuration;
using Solsarel.Industrial.Bus.Drivers;
using Solsarel.Industrial.Bus.Serial;
using Solsarel.M50.Desktop.Configuration;
using Solsarel.M50.Desktop.Machine;
using Solsarel.M50.Desktop.Services;
using Solsarel.M50.Desktop.Tech;
using Solsarel.M50.Desktop.ViewModels;
using Solsarel.M50.Desktop.Programs;
using Solsarel.Gui.Avalonia.SingleWindowApplication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;


namespace Solsarel.M50.Desktop;

public partial class App : Application
{
    private const string RpiDefaultComPort = "/dev/ttyAMA0";
    private const string LinuxDefaultComPort = "/dev/ttyUSB0";
    private const string ShutdownRequestFilePath = "/home/mdadmn/shutdown.please";

    /// <summary>
    /// Set by the first shutdown request. Any later request, including the final TryShutdown issued
    /// by the cleanup itself, returns early and is not cancelled, so cleanup runs only once.
    /// </summary>
    private bool _shuttingDown;
    /// <summary>
    /// These mode flags come from exact command-line arguments and stay false when the lifetime is
    /// not a classic desktop lifetime.
    /// </summary>
    private bool _debugFirmwareMode;
    private bool _debugAppUpdatesMode;
    private bool _debugSimulateFirmwareFailure;
    private bool _previewChangelogMode;
    private bool _previewSystemUpdateMode;
    /// <summary>
    /// Null until BuildServiceProvider succeeds. The shutdown code reaches it through `?.` so that
    /// it still runs after a failed startup.
    /// </summary>
    private ServiceProvider? _serviceProvider;
    private ApplicationSettings? _applicationSettings;
    /// <summary>
    /// When set, shutdown disconnects this endpoint with a 2000 ms limit. When null, the disconnect
    /// step is skipped.
    /// </summary>
    private IPacketEndpoint<ChecksumPacket>? _endpoint;
    /// <summary>
    /// Assigned only after the service provider is built, so `_logger?.` calls made before that
    /// point do nothing.
    /// </summary>
    private ILogger<App>? _logger;
    /// <summary>
    /// Marked `null!` because Initialize assigns it in every branch, and it is registered as a
    /// singleton during framework initialization.
    /// </summary>
    private M50ApplicationVersionInformation _applicationVersionInfo = null!;

    /// <summary>
    /// Reads version.json from the application base directory. A missing file, an unreadable or
    /// malformed file, or a JSON `null` all fall back to CreateDefaultVersionInfo, so startup
    /// continues without this file.
    /// </summary>
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        var versionFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.json");
        if (File.Exists(versionFilePath))
        {
            try
            {
                var json = File.ReadAllText(versionFilePath);
                // Deserialize returns null when the file contains the JSON literal null, which is
                // why `??` is needed here as well as the catch.
                _applicationVersionInfo = JsonSerializer.Deserialize<M50ApplicationVersionInformation>(json) ?? CreateDefaultVersionInfo();
            }
            catch
            {
                _applicationVersionInfo = CreateDefaultVersionInfo();
            }
        }
        else
        {
            _applicationVersionInfo = CreateDefaultVersionInfo();
        }
    }

    private M50ApplicationVersionInformation CreateDefaultVersionInfo() => new()
    {
        ApplicationVersion = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.0.0",
        RequiredFirmwareVersion = "1.0.0",
        ChangeLog = string.Empty
    };

    /// <summary>
    /// Registering the same workspace again replaces its earlier navigation VM.
    /// </summary>
    private void RegisterWorkspaceNavigationVm(Workspace workspace, NavigationVm navVm)
    {
        _workspaceNavVmResolverMap[workspace] = navVm;
    }

    /// <summary>
    /// Returns null for a workspace that was never registered.
    /// </summary>
    private NavigationVm? GetWorkspaceNavigationVm(Workspace workspace)
    {
        return _workspaceNavVmResolverMap.GetValueOrDefault(workspace);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // The designer previewer also runs this method; returning here keeps it from building
        // services or touching the disk.
        if (Avalonia.Controls.Design.IsDesignMode)
        {
            return;
        }

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime classicDesktopStyleApplicationLifetime)
        {
            // Contains compares whole argument strings. "--debug-firmware" therefore does not
            // match when only "--debug-firmware-fail" is passed.
            _debugFirmwareMode = classicDesktopStyleApplicationLifetime.Args?.Contains("--debug-firmware") ?? false;
            _debugAppUpdatesMode = classicDesktopStyleApplicationLifetime.Args?.Contains("--debug-app-updates") ?? false;
            _debugSimulateFirmwareFailure = classicDesktopStyleApplicationLifetime.Args?.Contains("--debug-firmware-fail") ?? false;
            _previewChangelogMode = classicDesktopStyleApplicationLifetime.Args?.Contains("--preview-changelog") ?? false;
            _previewSystemUpdateMode = classicDesktopStyleApplicationLifetime.Args?.Contains("--preview-system-update") ?? false;
        }

        // Collects any setup failure so it can be logged at the end instead of thrown. A window is
        // still shown even when startup fails.
        Exception? fatalErrorException = null;

        base.OnFrameworkInitializationCompleted();

        SingleWindowApplicationMainWindowVm singleWindowApplicationMainWindowVm;
        try
        {
            var services = new ServiceCollection();

            // Paths must be registered first, because the backup restore, the settings file and
            // the services all resolve their locations through this provider.
            var fileSystemPathProvider = RegisterPaths(services);
            services.AddSingleton(_applicationVersionInfo);
            // The same instance is registered both as itself and as IApplicationVersion, so both
            // lookups return one object.
            services.AddSingleton<IApplicationVersion>(_applicationVersionInfo);

            // Restore backup before loading anything from disk
            RestoreBackupIfExists(fileSystemPathProvider);

            // The settings file lives in the machine folder, which the restore may replace.
            // Loading it only after the restore makes the restored appSettings.json the one that
            // is used.
            LoadApplicationSettings(fileSystemPathProvider);
            ConfigureServices(services, fileSystemPathProvider);
            _serviceProvider = services.BuildServiceProvider();
            // From here on, `_logger` calls produce output; earlier steps in this method cannot
            // log through it.
            _logger = _serviceProvider.GetRequiredService<ILogger<App>>();
            _logger.LogInformation(
                "Application initialized - data directory: {DataDirectory}",
                fileSystemPathProvider.GetDirectory("machine").Path);

            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime controlledApplicationLifetime)
            {
                // Flushes the static Serilog logger when the desktop lifetime exits, so buffered
                // log entries are written.
                controlledApplicationLifetime.Exit += (_, _) => { Log.CloseAndFlush(); };
            }

            // Adding the ViewLocator as a data template lets Avalonia resolve a view for each view
            // model it displays.
            DataTemplates.Add(_serviceProvider.GetRequiredService<ViewLocator>());
            ConfigureDbProvider(_serviceProvider);
            singleWindowApplicationMainWindowVm = CreateNavigationAndVms(_serviceProvider);

            // Runs without being awaited, so exceptions inside it do not reach the catch below.
            // The modes are checked in a fixed order: app-updates debug first, then changelog
            // preview, then system-update preview. Only the first flag that is set takes effect.
            Task.Run(async () =>
            {
                if (_debugAppUpdatesMode)
                {
                    var debugVm = _serviceProvider.GetRequiredService<AppUpdatesDebugVm>();
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // Opening the window as topmost and then clearing the flag brings it to
                        // the front once without keeping it above other windows.
                        var window = new AppUpdatesDebugWindow { DataContext = debugVm, Topmost = true };
                        window.Show();
                        window.Topmost = false;
                    });
                }
                else if (_previewChangelogMode)
                {
                    var updateService = _serviceProvider.GetRequiredService<IApplicationUpdateService>();
                    var pathProvider = _serviceProvider.GetRequiredService<IFileSystemPathProvider>();

                    // Force a fake update with sample changelog
                    updateService.ForceUpdate(new GithubRepoRelease("1.2.0")
                    {
                        Body = """
                        # What's New in Version 1.2.0

                        ## Features
                        - **New Dashboard**: Completely redesigned dashboard with real-time statistics
                        - **Dark Mode**: Native dark theme support for comfortable night viewing
                        - **Export Reports**: Export production reports to PDF and Excel formats

                        ## Improvements
                        - Improved startup time by 40%
                        - Better memory management during long-running operations
                        - Enhanced error messages with actionable insights

                        ## Bug Fixes
                        - Fixed intermittent connection timeout issues
                        - Resolved UI freezing during firmware updates
                        - Fixed date picker localization problems

                        ## Known Issues
                        - Some animations may be disabled in debug mode
                        - Firmware 2.3.0 required for new features

                        Thank you for using M50 Desktop!
                        """
                    }, debugForceLocalDevMode: true);

                    // Navigate to the updates page
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        var navService = _serviceProvider.GetRequiredService<IUrlNavigationService>();
                        var mainVm = _serviceProvider.GetRequiredService<MainVm>();
                        // The scope, and the TubeController resolved from it, live until
                        // NavigateTo completes; the using declaration then disposes them.
                        using var asyncScope = _serviceProvider.CreateAsyncScope();
                        var tubeController = asyncScope.ServiceProvider.GetRequiredService<Tech.TubeController>();
                        var logger = asyncScope.ServiceProvider.GetRequiredService<ILogger<App>>();
                        await navService.NavigateTo( mainVm, tubeController, logger, pathProvider, "/settings/updates", true );
                    });

                    _logger?.LogWarning("=== CHANGELOG PREVIEW MODE ===");
                    _logger?.LogWarning("Use fake update service to preview changelog rendering");
                    _logger?.LogWarning("=================================");
                }
                else if (_previewSystemUpdateMode)
                {
                    var updateService = _serviceProvider.GetRequiredService<ISystemUpdateService>();
                    // Turns on a simulated system update, so the updates page has something to
                    // show.
                    updateService.SetFakeUpdateEnabled(true);

                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        var navService = _serviceProvider.GetRequiredService<IUrlNavigationService>();
                        var mainVm = _serviceProvider.GetRequiredService<MainVm>();
                        var pathProvider = _serviceProvider.GetRequiredService<IFileSystemPathProvider>();
                        using var asyncScope = _serviceProvider.CreateAsyncScope();
                        var tubeController = asyncScope.ServiceProvider.GetRequiredService<TubeController>();
                        var logger = asyncScope.ServiceProvider.GetRequiredService<ILogger<App>>();
                        await navService.NavigateTo( mainVm, tubeController, logger, pathProvider, "/settings/updates", true );
                    });

                    _logger?.LogWarning("=== SYSTEM UPDATE PREVIEW MODE ===");
                    _logger?.LogWarning("Fake update injected, check Settings > Updates");
                    _logger?.LogWarning("===================================");
                }
            }).ConfigureAwait(false);

            // Runs after every successful setup, whatever mode is active, off the UI thread and
            // without being awaited.
            Task.Run(async () =>
            {
                var versionService = _serviceProvider.GetRequiredService<Services.FirmwareVersionService>();
                await AutoCheckFirmwareIfNeededAsync(versionService);
            }).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // The fallback view model uses an empty workspace service and a resolver that returns
            // null for every workspace, so the window opens without content.
            fatalErrorException = exception;
            singleWindowApplicationMainWindowVm = new SingleWindowApplicationMainWindowVm(
                new MainGridVm(new WorkspaceNavigationVm(new WorkspaceService(), workspace => null)),
                null);
        }

        // A single-view lifetime takes a view directly. A classic desktop lifetime needs a window,
        // which is shown full screen here.
        if (ApplicationLifetime is ISingleViewApplicationLifetime singleViewApplicationLifetime)
        {
            singleViewApplicationLifetime.MainView = new AvaloniaSingleWindowMainWindow
            {
                DataContext = singleWindowApplicationMainWindowVm
            };
        }
        else if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var desktopMainWindowVm = new AvaloniaSingleWindowDesktopMainWindowVm(singleWindowApplicationMainWindowVm)
            {
                WindowState = WindowState.FullScreen
            };
            var mainWindow = new AvaloniaSingleWindowDesktopMainWindow
            {
                DataContext = desktopMainWindowVm
            };
            desktop.MainWindow = mainWindow;
            HookM50UiReadySentinel(mainWindow);
            // Routes window-close and system shutdown requests through the cleanup sequence below.
            desktop.ShutdownRequested += DesktopOnShutdownRequested;
        }

        // Runs only when setup succeeded, which guarantees that `_serviceProvider` is not null for
        // the `!` below.
        if (fatalErrorException == null)
        {
            // The dialog service needs the main window view model to host dialogs. Any other
            // IDialogService implementation is treated as a fatal startup error.
            if (_serviceProvider!.GetRequiredService<IDialogService>() is AvaloniaMainWindowDialogService dialogService)
            {
                dialogService.MainWindowVm = singleWindowApplicationMainWindowVm;
            }
            else
            {
                fatalErrorException = new Exception("BUG: Dialog service not found");
            }
        }

        if (fatalErrorException != null)
        {
            // Logs through the static Serilog logger, which does not depend on the service
            // provider that may have failed to build.
            Task.Run(() => Log.Fatal(fatalErrorException, "Application failed to initialize"));
        }
    }

    /// <summary>
    /// Turns the motor off when a Cs9010Service is registered. A null provider or a missing
    /// registration skips this step.
    /// </summary>
    private async Task CleanupBeforeExit()
    {
        var cs9010Service = _serviceProvider?.GetService<Cs9010Service>();
        if (cs9010Service != null)
        {
            await cs9010Service.TrySetMotorState(false);
        }
    }

    /// <summary>
    /// Cancels the first shutdown request, then runs the cleanup in this order: wait for critical
    /// operations, save the tube, save the last URL in the settings, stop the motor. After that, a
    /// background task disconnects the endpoint, flushes the logs and requests shutdown again.
    /// </summary>
    private void DesktopOnShutdownRequested(object? sender, ShutdownRequestedEventArgs e)
    {
        if (_shuttingDown)
        {
            return;
        }

        _logger?.LogInformation("Shutdown requested - beginning cleanup");

        _shuttingDown = true;
        // Cancelling gives the asynchronous cleanup time to run. The real exit comes from the
        // TryShutdown call at the end of the background task.
        e.Cancel = true;

        // Not awaited. The handler returns immediately with the request cancelled, and the cleanup
        // continues on the UI thread.
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // If there is an in-progress critical operation (e.g. firmware update), wait for it to finish
            // before proceeding with shutdown, with a safety timeout.
            var updateMgr = _serviceProvider?.GetService<Solsarel.Core.Updates.IUpdateManager>();
            if (updateMgr is not null && updateMgr.IsAnyCriticalOperationInProgress())
            {
                _logger?.LogInformation("Shutdown cleanup: waiting for critical operations to complete");
                try
                {
                    // Limits the wait to 60 seconds. On timeout, the OperationCanceledException is
                    // caught and shutdown continues anyway.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                    await updateMgr.WaitForCriticalOperationsAsync(cts.Token);
                    _logger?.LogInformation("Shutdown cleanup: critical operations completed");
                }
                catch (OperationCanceledException)
                {
                    _logger?.LogWarning("Shutdown cleanup: critical-operations wait timed out; proceeding");
                }
            }

            // Save tube data if there's a tube loaded
            var tubeController = _serviceProvider?.GetService<TubeController>();
            if (tubeController is not null)
            {
                _logger?.LogInformation("Shutdown cleanup: checking and saving tube");
                await tubeController.CheckAndSaveTubeAsync();
                _logger?.LogInformation("Shutdown cleanup: tube check/save complete");
            }

            // Grab the current URL before any cleanup
            var urlNavService = _serviceProvider?.GetService<Solsarel.Core.Navigation.IUrlNavigationService>();
            if (urlNavService is not null)
            {
                // The last URL is stored in UserConfig and written to disk. A failed save is only
                // logged, so the motor stop and disconnect still run.
                var lastUrl = urlNavService.GetLastUrl();
                _logger?.LogInformation("Shutdown cleanup: saving last navigation url: {LastUrl}", lastUrl);

                var appSettings = _serviceProvider.GetRequiredService<ApplicationSettings>();
                appSettings.Get<UserConfig>().LastNavigatedTargetUrl = lastUrl;

                // Save settings here.
                try
                {
                    await appSettings.SaveSettingsAsync();
                }
                catch (Exception exception)
                {
                    _logger?.LogError(exception, "Failed to save application settings during shutdown");
                }
            }

            // Stop the motor
            _logger?.LogInformation("Shutdown cleanup: stopping motor");
            // Runs after the settings have been saved, so a slow motor command cannot delay
            // persisting them.
            await CleanupBeforeExit();
            _logger?.LogInformation("Shutdown cleanup: motor stop complete");

            // Run endpoint disconnect on background task
            _logger?.LogInformation("Shutdown cleanup: starting background disconnect task");
            // Started without being awaited, so the UI-thread lambda finishes and the dispatcher
            // stays free for the final Invoke below.
            _ = Task.Run(async () =>
            {
                try
                {
                    _logger?.LogInformation("Shutdown cleanup: disconnecting endpoint before final shutdown");
                    if (_endpoint != null)
                    {
                        _logger?.LogInformation("Shutdown cleanup: awaiting endpoint disconnect with timeout");
                        var disconnectTask = Task.Run(async () => await _endpoint.DisconnectAsync());
                        var delayTask = Task.Delay(2000);
                        // Races the disconnect against a 2000 ms delay. For example, a disconnect
                        // that takes 3 s loses the race: the log shows timed out true, and the
                        // disconnect task is left running while shutdown continues.
                        var completed = await Task.WhenAny(disconnectTask, delayTask);
                        _logger?.LogInformation("Shutdown cleanup: disconnect wait completed (timed out: {TimedOut})", (completed == delayTask));
                        if (completed != disconnectTask)
                        {
                            _logger?.LogWarning("Shutdown cleanup: endpoint disconnect timed out after 2000ms");
                        }
                        else
                        {
                            // Ensure any exceptions thrown by DisconnectAsync are observed and avoid unobserved task exceptions
                            await disconnectTask;
                        }
                    }
                    _logger?.LogInformation("Shutdown cleanup: endpoint disconnect complete");
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Shutdown cleanup: endpoint disconnect failed");
                }
                finally
                {
                    _logger?.LogInformation("Shutdown cleanup: flushing logs");
                    // Placed in finally so that logs are flushed and shutdown is requested even if
                    // the disconnect throws.
                    Log.CloseAndFlush();
                    if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                    {
                        _logger?.LogInformation("Shutdown cleanup: requesting final shutdown");
                        // TryShutdown runs synchronously on the UI thread. Because `_shuttingDown`
                        // is already true, the handler returns without cancelling and the
                        // application exits with code 0.
                        Dispatcher.UIThread.Invoke(() =>
                        {
                            desktop.TryShutdown(0);
                        });
                    }
                }
            });
        });
    }

    /// <summary>
    /// Resolves the data paths first. If the restore directory does not exist, it returns null.
    /// Otherwise it replaces the machine and programs folders with same-named subfolders of the
    /// restore directory, copies a matching database file, and returns any exception raised along
    /// the way. The restore directory is deleted either way.
    /// </summary>
    private Exception? RestoreBackupIfExists(IFileSystemPathProvider pathProvider)
    {
        Exception? exception = null;

        var restorePath = pathProvider.GetDeTokenizedPath(pathProvider.GetDirectory("backup-to-restore").Path);
        var machinePath = pathProvider.GetDeTokenizedPath(pathProvider.GetDirectory("machine").Path);
        var programsPath = pathProvider.GetDeTokenizedPath(pathProvider.GetDirectory("programs").Path);
        var dbPath = pathProvider.GetPathForFile("db").Path;

        var programsDirInfo = new DirectoryInfo(programsPath);
        var machineDirInfo = new DirectoryInfo(machinePath);

        if (!Directory.Exists(restorePath))
        {
            return null;
        }

        try
        {
            // Apply restore: replace machine and programs folders, and restore db file if provided
            var restoreDirInfo = new DirectoryInfo(restorePath);

            // Replace any subdirectory that matches the machine folder name or programs folder name
            // This makes the restore tolerant of restores created on Windows (Windows path case-insensitive)
            foreach (var dir in restoreDirInfo.GetDirectories())
            {
                // Names match without regard to case. For example, a restore subfolder named
                // "Machine" replaces the "machine" folder.
                if (string.Equals(dir.Name, machineDirInfo.Name, StringComparison.OrdinalIgnoreCase))
                {
                    // The old folder is deleted first because Directory.Move fails when the
                    // destination already exists.
                    Directory.Delete(machinePath, true);
                    Directory.Move(dir.FullName, machinePath);
                }
                else if (string.Equals(dir.Name, programsDirInfo.Name, StringComparison.OrdinalIgnoreCase))
                {
                    Directory.Delete(programsPath, true);
                    Directory.Move(dir.FullName, programsPath);
                }
            }

            // Move db file if restore contains a file with the same name
            var dbFileName = Path.GetFileName(dbPath);
            if (!string.IsNullOrEmpty(dbFileName))
            {
                // Case-insensitive search for db file in the top-level of the restore folder
                foreach (var file in restoreDirInfo.GetFiles())
                {
                    // Runs after the folders have been moved. A top-level database file in the
                    // restore directory therefore overwrites any m50.db that arrived inside the
                    // restored machine folder.
                    if (string.Equals(file.Name, dbFileName, StringComparison.OrdinalIgnoreCase))
                    {
                        // CreateDirectory does nothing if the folder already exists. Copy is
                        // called with overwrite true, so an existing database is replaced.
                        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
                        File.Copy(file.FullName, dbPath, true);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            exception = ex;
        }

        // Cleanup: remove restore directory contents (delete folder)
        try
        {
            // The folder is removed even after a failed restore, so the same restore is not tried
            // again on the next start.
            Directory.Delete(restorePath, true);
        }
        catch (Exception ex)
        {
            // Swallow deletion errors but log
            _logger?.LogWarning(ex, "Failed to delete restore backup directory: {RestorePath}", restorePath);
        }
        return exception;
    }

    /// <summary>
    /// Chooses the data root in three steps. The default is the data/m50 folder under the
    /// application folder. If /data/ exists, /data/m50/ is used instead. A result under /usr/lib is
    /// finally redirected to a fixed folder in the home directory. For example, an app in
    /// /usr/lib/m50/ with no /data/ first yields /usr/lib/m50//data/m50/, which starts with
    /// /usr/lib and is redirected.
    /// </summary>
    private M50FileSystemPathProvider RegisterPaths(IServiceCollection services)
    {
        var appFolder = AppContext.BaseDirectory + "/";
        var dataFolder = appFolder + "data/m50/";
        if (Directory.Exists("/data/"))
        {
            dataFolder = "/data/m50/";
        }
        if (dataFolder.StartsWith("/usr/lib"))
        {
            dataFolder = "/home/mdadmn/data/m50/";
        }

        // Only the default item is passed through Path.GetFullPath. The named directories below
        // keep the raw strings built from dataFolder.
        var pathProvider = new M50FileSystemPathProvider()
        {
            DefaultPathItem = new FileSystemPathProviderItem
            {
                Path = Path.GetFullPath(dataFolder)
            }
        };

        var machineDataFolder = dataFolder + "machine/";
        var programsDataFolder = dataFolder + "programs/";
        // String.Replace changes every occurrence of "m50". For example, /data/m50/ becomes
        // /data/m50-to-restore/.
        var restoreDataFolder = dataFolder.Replace("m50", "m50-to-restore");

        pathProvider.RegisterDirectory("backup-to-restore", restoreDataFolder, false);
        pathProvider.RegisterDirectory("machine", machineDataFolder);
        pathProvider.RegisterDirectory("programs", programsDataFolder);
        pathProvider.RegisterDirectory("firmware", AppDomain.CurrentDomain.BaseDirectory + "/firmware", false);
        pathProvider.RegisterFilePath("appsettings", machineDataFolder + "appSettings.json");
        pathProvider.RegisterFilePath("db", machineDataFolder + "m50.db");
        pathProvider.RegisterFilePath("manual_bend_prog", machineDataFolder + "manual_bend.jd2bnd");
        pathProvider.RegisterFilePath("oss-license-file", appFolder + "open-source/open-source.json");
        pathProvider.RegisterFilePath("plc-power-state", "/sys/bus/platform/devices/plc_switch_24v/state");

        pathProvider.RegisterDirectory("shaders-gl", AppDomain.CurrentDomain.BaseDirectory + "/shaders/gl", false);
        pathProvider.RegisterDirectory("shaders-gles", AppDomain.CurrentDomain.BaseDirectory + "/shaders/gles", false);

        // Creates each registered directory that is flagged CreateIfMissing and does not yet
        // exist, before any service reads from it.
        foreach (var dir in pathProvider.GetAllDirectories())
        {
            if (dir.CreateIfMissing && !Directory.Exists(dir.Path))
            {
                Directory.CreateDirectory(dir.Path);
            }
        }

        services.AddSingleton<IFileSystemPathProvider>(pathProvider);
        // The factory runs on first resolution and roots the default file service at the programs
        // folder.
        services.AddSingleton<IFileService>(sp =>
        {
            return new LinuxFileService(sp.GetRequiredService<ILogger<LinuxFileService>>())
            {
                RootPath = pathProvider.GetDirectory("programs").Path
            };
        });
        // A second file service, resolved with the key "system". The "data" directory is looked up
        // when this service is first resolved, not now.
        services.AddKeyedSingleton<IFileService>("system", (sp, _) =>
        {
            return new LinuxFileService(sp.GetRequiredService<ILogger<LinuxFileService>>())
            {
                RootPath = pathProvider.GetDirectory("data").Path
            };
        });

        return pathProvider;
    }

    /// <summary>
    /// Loads the settings file. If loading returns null, it creates new settings and writes them at
    /// once. It then fills each missing section with defaults and writes the file once if anything
    /// was added. Finally it attaches the handler so that later SaveSettingsAsync calls, such as
    /// the one during shutdown, go to the same file.
    /// </summary>
    private void LoadApplicationSettings(IFileSystemPathProvider systemPathProvider)
    {
        var appSettingsHandler = new ApplicationSettingsFileHandler(_scopedTypeFinder)
        {
            ApplicationSettingsFilePath = systemPathProvider.GetPathForFile("appsettings").Path
        };

        _applicationSettings = appSettingsHandler.Load();
        if (_applicationSettings == null)
        {
            _applicationSettings = new ApplicationSettings(null);
            // Writes the new settings right away, so the file exists even if a later step fails.
            appSettingsHandler.Save(_applicationSettings);
        }

        // Collects the section checks into a single write. For example, missing serial and pump
        // sections still cause only one Save.
        var needsSaving = false;
        if (_applicationSettings.Get<SerialConfig>() == null)
        {
            _applicationSettings.Update(LoadDefaultSerialSettings());
            needsSaving = true;
        }
        if (_applicationSettings.Get<SpindleEncoderSettings>() == null)
        {
            _applicationSettings.Update(LoadDefaultSpindleEncoderSettings());
            needsSaving = true;
        }
        if (_applicationSettings.Get<DbConfig>() == null)
        {
            _applicationSettings.Update(LoadDefaultDatabaseSettings(systemPathProvider:systemPathProvider));
            needsSaving = true;
        }
        if (_applicationSettings.Get<PumpSettings>() == null)
        {
            _applicationSettings.Update(LoadDefaultPumpSettings());
            needsSaving = true;
        }
        if (_applicationSettings.Get<UserConfig>() == null)
        {
            _applicationSettings.Update(LoadDefaultUserSettings());
            needsSaving = true;
        }
        if (_applicationSettings.Get<UpdateConfig>() == null)
        {
            // The UpdateConfig defaults are held in memory but do not by themselves set
            // needsSaving.
            _applicationSettings.Update(new UpdateConfig());
            // Don't set needsSaving = true here - let defaults be used without persisting
            // until user makes a change through the UI
        }
        if (needsSaving)
        {
            appSettingsHandler.Save(_applicationSettings);
        }

        // Attached last, so the saves above go straight through the handler and every later save
        // uses it.
        _applicationSettings.SaveHandler = appSettingsHandler;
    }
}
