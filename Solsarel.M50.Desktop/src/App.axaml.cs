/*
 * Starts and stops the M50 desktop application on Avalonia. Initialize reads version.json into
 * version information, falling back to defaults. OnFrameworkInitializationCompleted reads debug
 * flags, builds the path provider, applies any staged restore, loads settings, builds the service
 * container and opens a full-screen window. If any of that throws, it shows a minimal fallback
 * window and reports the error. The shutdown handler cancels the first request, then runs its
 * cleanup in order: it waits for critical updates, saves the open part and the last URL, stops the
 * motor and disconnects the endpoint, and finally requests shutdown again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Solsarel.Core.Configuration;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Core.Navigation;
using Solsarel.Core.Updates;
using Solsarel.Gui.Avalonia.SingleWindowApplication;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.Industrial.Bus.Drivers;
using Solsarel.Industrial.Bus.Serial;
using Solsarel.M50.Desktop.Backups;
using Solsarel.M50.Desktop.Configuration;
using Solsarel.M50.Desktop.Tech;
using Solsarel.M50.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;

namespace Solsarel.M50.Desktop
{
	public partial class App : Application
	{
		private const string RpiDefaultComPort = "/dev/ttyAMA0";
		private const string LinuxDefaultComPort = "/dev/ttyUSB0";
		private const string ShutdownRequestFilePath = "/home/appuser/shutdown.please";
		/// <summary>
		/// Set by the first ShutdownRequested. The TryShutdown issued at the end of cleanup raises
		/// the event again, and this flag lets that second request return without cancelling, so
		/// the app actually exits.
		/// </summary>
		private bool _shuttingDown = false;
		/// <summary>
		/// These flags are set only from command-line arguments under the classic desktop lifetime,
		/// and stay false otherwise.
		/// </summary>
		private bool _debugFirmwareMode = false;
		private bool _debugAppUpdatesMode = false;
		private bool _debugSimulateFirmwareFailure = false;
		private bool _previewChangelogMode = false;
		private bool _previewSystemUpdateMode = false;
		private ServiceProvider? _serviceProvider;
		private ApplicationSettings _applicationSettings = null!;
		/// <summary>
		/// When non-null, this is logged as a warning once the logger exists.
		/// </summary>
		private string? _settingsRecovery;
		/// <summary>
		/// This holds the result of StagedRestore.Apply. When non-null, it is logged and causes an
		/// error dialog after the window is created.
		/// </summary>
		private Exception? _restoreFailure;
		/// <summary>
		/// During shutdown this is disconnected with a 2000 ms bound. When null, the disconnect
		/// step is skipped.
		/// </summary>
		private IPacketEndpoint<ChecksumPacket>? _endpoint;
		/// <summary>
		/// This stays null until the container is built, which is why logging uses ?. and fatal
		/// startup errors fall back to the static Serilog Log.
		/// </summary>
		private ILogger<App>? _logger;
		private M50ApplicationVersionInformation? _applicationVersionInfo;

		public override void Initialize()
		{
			AvaloniaXamlLoader.Load(this);
			
			// Load version information from version.json
			var versionFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.json");
			// Every failure path gives default values: a missing file, a read error, bad JSON, or
			// JSON that deserializes to null. So _applicationVersionInfo is never null after
			// Initialize.
			if (File.Exists(versionFilePath))
			{
				try
				{
					var json = File.ReadAllText(versionFilePath);
					var versionInfo = JsonSerializer.Deserialize<M50ApplicationVersionInformation>(json);
					_applicationVersionInfo = versionInfo ?? CreateDefaultVersionInfo();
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
		
		private M50ApplicationVersionInformation CreateDefaultVersionInfo()
		{
			return new M50ApplicationVersionInformation
			{
				ApplicationVersion = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.0.0",
				RequiredFirmwareVersion = "1.0.0",
				ChangeLog = string.Empty
			};
		}

		private void RegisterWorkspaceNavigationVm(Workspace workspace, NavigationVm navVm)
		{
			// The indexer overwrites, so registering the same workspace twice keeps the later view
			// model.
			_workspaceNavVmResolverMap[workspace] = navVm;
		}

		private NavigationVm? GetWorkspaceNavigationVm(Workspace workspace)
		{
			// Returns null for a workspace that was never registered.
			return _workspaceNavVmResolverMap.GetValueOrDefault(workspace);
		}

		public override void OnFrameworkInitializationCompleted()
		{
			// In the designer, no flags, services or windows are created.
			if (Design.IsDesignMode)
				return;

			if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktopLifetime)
			{
				// When Args is null, the ?. result is null and the == true test is false, so each
				// flag stays off.
				_debugFirmwareMode = desktopLifetime.Args?.Contains("--debug-firmware") == true;
				_debugAppUpdatesMode = desktopLifetime.Args?.Contains("--debug-app-updates") == true;
				_debugSimulateFirmwareFailure = desktopLifetime.Args?.Contains("--debug-firmware-fail") == true;
				_previewChangelogMode = desktopLifetime.Args?.Contains("--preview-changelog") == true;
				_previewSystemUpdateMode = desktopLifetime.Args?.Contains("--preview-system-update") == true;
			}
			
			Exception? fatalErrorException = null;
			// With RunContinuationsAsynchronously, code awaiting this task does not run inline on
			// whichever thread completes it.
			var startupSystemCheck = new TaskCompletionSource<(bool ContinueStartup, bool ControllerCheckCompleted)>(TaskCreationOptions.RunContinuationsAsynchronously);
			SingleWindowApplicationMainWindowVm singleWindowApplicationMainWindowVm;

			base.OnFrameworkInitializationCompleted();

			try
			{
			var services = new ServiceCollection();
			// The path provider is needed by every following step. The restore runs before the
			// settings load, so the settings are read from the restored files.
			var pathProvider = RegisterPaths(services);
			
			// The same instance is registered both as its concrete type and as
			// IApplicationVersion, so both resolve to one object.
			services.AddSingleton(_applicationVersionInfo);
			services.AddSingleton<IApplicationVersion>(_applicationVersionInfo);
			
			// Recover from any interrupted restore.
			_restoreFailure = RestoreBackupIfExists(pathProvider);
			
			LoadApplicationSettings(pathProvider);
			ConfigureServices(services, pathProvider);
			
			_serviceProvider = services.BuildServiceProvider();
			
			// Capture logger early so we can log errors from other lifecycle handlers
			_logger = _serviceProvider.GetRequiredService<ILogger<App>>();
			
			_logger.LogInformation("Application initialized - data directory: {DataDirectory}", pathProvider.GetDirectory("machine").Path);
			if (_settingsRecovery != null)
			{
				_logger.LogWarning("Settings recovered: {Recovery}", _settingsRecovery);
			}

			if (_restoreFailure != null)
			{
				_logger.LogError(_restoreFailure, "Restore failed; the data is as it was before it");
			}
		   
		   // Adding the ViewLocator as a data template lets Avalonia resolve views for view
		   // models.
		   DataTemplates.Add(_serviceProvider.GetRequiredService<ViewLocator>());
		   
		   ConfigureDbProvider(_serviceProvider);
		   singleWindowApplicationMainWindowVm = CreateNavigationAndVms(_serviceProvider);
		   
			}
			catch (Exception ex)
			{
				// An exception here can occur before _serviceProvider is assigned, so later code
				// must treat it as possibly null.
				fatalErrorException = ex;
				
			// The fallback view model has an empty workspace service and a resolver that returns
			// null, so the window can still open to show the error.
			singleWindowApplicationMainWindowVm = new SingleWindowApplicationMainWindowVm(
				new MainGridVm(new WorkspaceNavigationVm(new WorkspaceService(), _ => null)),
				logger: null);
			}
		   
		   // A single-view lifetime gets only the main view. The classic desktop lifetime also
		   // gets full-screen mode, the UI-ready hook and the shutdown cleanup handler.
		   var singleViewLifetime = ApplicationLifetime as ISingleViewApplicationLifetime;
		   if (singleViewLifetime != null)
		   {
			  singleViewLifetime.MainView = new AvaloniaSingleWindowMainWindow()
			  {
				   DataContext = singleWindowApplicationMainWindowVm
			  };
		   }
		   else if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
		   {
			   var vm = new AvaloniaSingleWindowDesktopMainWindowVm(singleWindowApplicationMainWindowVm)
			   {
				   WindowState = WindowState.FullScreen
			   };
			   
			   var window = new AvaloniaSingleWindowDesktopMainWindow
			   {
				   DataContext = vm
			   };
			   
			   desktop.MainWindow = window;
			   
			   HookM50UiReadySentinel(window);
			   desktop.ShutdownRequested += DesktopOnShutdownRequested;
		   }
		   
		   // Dialogs can only reach the window when the registered dialog service is an
		   // AvaloniaMainWindowDialogService. Any other type is turned into a fatal startup error.
		   if (fatalErrorException == null)
		   {
			   // Link the app's managed dialog provider to the actual window VM
			   var dialogSvc = _serviceProvider.GetRequiredService<IDialogService>() as AvaloniaMainWindowDialogService;
			   if (dialogSvc != null)
			   {
				   dialogSvc.MainWindowVm = singleWindowApplicationMainWindowVm;

				   // Kick off background task to check for system updates on startup
				   _ = CheckStartupSystemUpdatesAsync(startupSystemCheck, singleWindowApplicationMainWindowVm);
			   }
			   else
			   {
				   fatalErrorException = new Exception("BUG: Dialog service not found");
			   }
		   }
		   
		   if (fatalErrorException == null)
		   {
			   var restoreFailure = _restoreFailure;
			   if (restoreFailure != null)
			   {
				   var dialogs = _serviceProvider.GetRequiredService<IDialogService>();
				   var files = _serviceProvider.GetRequiredService<IFileService>();
				   // Posting to the UI thread runs the dialog after this method returns and the
				   // window is set. If reading restore-failed.txt fails, a generic message is
				   // shown instead.
				   Dispatcher.UIThread.Post(async () =>
				   {
					   string text;
					   try
					   {
						   text = await files.ReadFileAsync(PathTokens.Machine + "/restore-failed.txt");
					   }
					   catch
					   {
						   text = "The restore could not be completed.";
					   }

					   await dialogs.ShowErrorDialogAsync("Restore failed", text);
				   });
			   }
		   }
		   
		   if (fatalErrorException != null)
			   Task.Run(async () =>
			   {
				   if (_logger != null)
					   _logger.LogError(fatalErrorException, "A fatal app error occurred during startup.");
				   else
					   Log.Error(fatalErrorException, "A fatal app error occurred during startup.");
				   var svc = _serviceProvider?.GetService<IDialogService>();
				   if (svc is AvaloniaMainWindowDialogService mainWindowDialogSvc)
					   mainWindowDialogSvc.MainWindowVm = singleWindowApplicationMainWindowVm;
				   if (svc != null)
					   await svc.ShowErrorDialogAsync("Application failed to start", fatalErrorException.ToString());
			   });
		}

		// True when a staged restore put the programs back, so what is on disk is what
		// the restore wrote rather than something the operator's open part made.
		private bool RestoreReplacesPrograms()
		{
			// Before the container exists, nothing can be staged from its view, so the method
			// returns false.
			var pathProvider = _serviceProvider?.GetService<IFileSystemPathProvider>();
			if (pathProvider == null)
				return false;

			var staging = pathProvider.GetDeTokenizedPath(pathProvider.GetDirectory("backup-to-restore").Path);
			// The last segment of the programs directory is used as the name. For
			// "/data/m50/programs/", trimming gives "/data/m50/programs" and the name is
			// "programs". The method then checks whether "<staging>/programs" exists.
			var name = Path.GetFileName(
				Path.TrimEndingDirectorySeparator(
					pathProvider.GetDeTokenizedPath(pathProvider.GetDirectory("programs").Path)));

			return Directory.Exists(Path.Combine(staging, name));
		}

		private async Task CleanupBeforeExit()
		{
			// If the simulator service is registered, its motor is switched off. Otherwise nothing
			// happens.
			var sim = _serviceProvider?.GetService<Cs9010Service>();
			if (sim != null)
				await sim.TrySetMotorState(false);
		}

		private void DesktopOnShutdownRequested(object? sender, ShutdownRequestedEventArgs e)
		{
			if (_shuttingDown)
				return;

			_logger?.LogInformation("Shutdown requested - beginning cleanup");
			_shuttingDown = true;
			
			// Cancel immediate shutdown so we can perform cleanup
			e.Cancel = true;
			
			Dispatcher.UIThread.InvokeAsync(async () =>
			{
				// Let in-flight critical updates finish before we disconnect the endpoint (avoid
				// interrupting an uninstall/reboot). Bounded so a stuck update cannot wedge shutdown.
				var updateManager = _serviceProvider?.GetService<IUpdateManager>();
				if (updateManager != null && updateManager.IsAnyCriticalOperationInProgress())
				{
					_logger?.LogInformation("Shutdown cleanup: waiting for critical operations to complete");
					try
					{
						// A one-minute bound on the wait. When it expires, the
						// OperationCanceledException is caught and cleanup continues.
						using var waitCts = new CancellationTokenSource(TimeSpan.FromMinutes(1));
						await updateManager.WaitForCriticalOperationsAsync(waitCts.Token);
						_logger?.LogInformation("Shutdown cleanup: critical operations completed");
					}
					catch (OperationCanceledException)
					{
						_logger?.LogWarning("Shutdown cleanup: critical-operations wait timed out; proceeding");
					}
				}

				// A staged restore that will replace the programs makes saving the open part
				// worthless, so the save is skipped. Otherwise the open part is checked and saved.
				var tubeController = _serviceProvider?.GetService<TubeController>();
				// If a restore is staged that will replace the programs, saving the open part
				// would be overwritten at the next start, so the save is skipped.
				if (tubeController != null && RestoreReplacesPrograms())
				{
					_logger?.LogInformation("Shutdown cleanup: a restore is staged; the open part is not saved");
				}
				else if (tubeController != null)
				{
					_logger?.LogInformation("Shutdown cleanup: checking and saving tube");
					try
					{
						// A failed save is logged and does not stop the remaining cleanup.
						await tubeController.CheckAndSaveTubeAsync();
						_logger?.LogInformation("Shutdown cleanup: tube check/save complete");
					}
					catch (Exception ex)
					{
						_logger?.LogError(ex, "Failed to save the open part during shutdown");
					}
				}
				
				var navSvc = _serviceProvider?.GetService<IUrlNavigationService>();
				if (navSvc != null)
				{
					var lastUrl = navSvc.GetLastUrl();
					_logger?.LogInformation("Shutdown cleanup: saving last navigation url: {LastUrl}", lastUrl);
					
					// The ! is safe here because navSvc was resolved from this same provider. The
					// last URL is stored in UserConfig before the settings are saved.
					var settings = _serviceProvider!.GetRequiredService<ApplicationSettings>();
					var uiConfig = settings.Get<UserConfig>();
					uiConfig.LastNavigatedTargetUrl = lastUrl;

					try
					{
						await settings.SaveSettingsAsync();
					}
					catch (Exception ex)
					{
						_logger?.LogError(ex, "Failed to save application settings during shutdown");
					}
				}
				
				_logger?.LogInformation("Shutdown cleanup: stopping motor");
				// The motor is stopped before the endpoint is disconnected.
				await CleanupBeforeExit();
				_logger?.LogInformation("Shutdown cleanup: motor stop complete");
				
				// Teardown the PLC link from the background thread.
				_logger?.LogInformation("Shutdown cleanup: starting background disconnect task");
				_ = Task.Run(async () =>
				{
					try
					{
						_logger?.LogInformation("Shutdown cleanup: disconnecting endpoint before final shutdown");
						if (_endpoint != null)
						{
							_logger?.LogInformation("Shutdown cleanup: awaiting endpoint disconnect with timeout");
							var disconnectTask = Task.Run(async () =>
							{
								await _endpoint.DisconnectAsync();
							});
							// The disconnect races a 2000 ms delay. If the delay wins, the
							// disconnect is left running unawaited and shutdown continues.
							var delayTask = Task.Delay(2000);
							var completed = await Task.WhenAny(disconnectTask, delayTask);
							_logger?.LogInformation("Shutdown cleanup: disconnect wait completed (timed out: {TimedOut})", completed == delayTask);
							
							if (completed != disconnectTask)
							{
								_logger?.LogWarning("Shutdown cleanup: endpoint disconnect timed out after 2000ms");
							}
							else
							{
								// Rethrow any exception from disconnectTask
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
						// Flush logs synchronously before shutdown
						_logger?.LogInformation("Shutdown cleanup: flushing logs");
						// Logs are flushed in the finally block, so this happens whether or not
						// the disconnect succeeded.
						Log.CloseAndFlush();
						
						// Request final shutdown on the UI thread to proceed with normal shutdown
						var appLifetime = ApplicationLifetime;
						if (appLifetime is IClassicDesktopStyleApplicationLifetime desktop)
						{
							_logger?.LogInformation("Shutdown cleanup: requesting final shutdown");
							// Invoke runs TryShutdown on the UI thread. The ShutdownRequested
							// event it raises finds _shuttingDown set and is not cancelled.
							Dispatcher.UIThread.Invoke(() => desktop.TryShutdown(0));
						}
					}
				});
			});
		}

		// Restores a staged backup if one exists.
		private Exception? RestoreBackupIfExists(IFileSystemPathProvider pathProvider)
		{
			// Passes the staging, machine and programs directories as real paths, plus the
			// database file path. The caller treats a non-null return as a failed restore.
			return StagedRestore.Apply(
				pathProvider.GetDeTokenizedPath(pathProvider.GetDirectory("backup-to-restore").Path),
				pathProvider.GetDeTokenizedPath(pathProvider.GetDirectory("machine").Path),
				pathProvider.GetDeTokenizedPath(pathProvider.GetDirectory("programs").Path),
				pathProvider.GetPathForFile("db").Path);
		}

		private M50FileSystemPathProvider RegisterPaths(IServiceCollection services)
		{
			// The trailing slash lets the paths below be built by plain concatenation.
			string baseDir = AppContext.BaseDirectory + "/";
			var installRoot = baseDir + "data/m50/";
			var legacyRoot = "/data/";

			// If /data/ exists, data goes under /data/m50/. Otherwise it goes beside the install.
			var dataRoot = Directory.Exists(legacyRoot)
				? "/data/m50/"
				: installRoot;

			// Workaround? Don't really like this ...
			if (dataRoot.StartsWith("/usr/lib"))
			{
				dataRoot = "/home/appuser/data/m50/";
			}

			var pathProvider = new M50FileSystemPathProvider
			{
				DefaultPathItem = new FileSystemPathProviderItem
				{
					Path = Path.GetFullPath(dataRoot)
				}
			};

			var machinePath = dataRoot + "machine/";
			var programPath = dataRoot + "programs/";
			// The staging folder sits next to the data root. For "/data/m50/", trimming gives
			// "/data/m50", its parent is "/data", and the result is "/data/m50-to-restore/".
			var restoreToPath = Path.Combine(
				Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(dataRoot))!,
				"m50-to-restore") + "/";

			// The staging folder is not created automatically, so it exists only when a restore
			// has been staged.
			pathProvider.RegisterDirectory("backup-to-restore", restoreToPath, false);
			pathProvider.RegisterDirectory("machine", machinePath, createIfMissing: true);
			pathProvider.RegisterDirectory("programs", programPath, createIfMissing: true);
			pathProvider.RegisterDirectory("firmware", AppDomain.CurrentDomain.BaseDirectory + "/firmware", false);
			pathProvider.RegisterFilePath("appsettings", machinePath + "appSettings.json");
			pathProvider.RegisterFilePath("db", machinePath + "m50.db");
			pathProvider.RegisterFilePath("manual_bend_prog", machinePath + "manual_bend.jd2bnd");
			pathProvider.RegisterFilePath("oss-license-file", baseDir + "open-source/open-source.json");
			pathProvider.RegisterFilePath("plc-power-state", "/sys/bus/platform/devices/plc_switch_24v/state");
			pathProvider.RegisterDirectory("shaders-gl", AppDomain.CurrentDomain.BaseDirectory + "/shaders/gl", false);
			pathProvider.RegisterDirectory("shaders-gles", AppDomain.CurrentDomain.BaseDirectory + "/shaders/gles", false);

			// Create all registered directories that are marked as createIfMissing
			foreach (var dir in pathProvider.GetAllDirectories())
			{
				if (dir.CreateIfMissing && !Directory.Exists(dir.Path))
				{
					Directory.CreateDirectory(dir.Path);
				}
			}

		   // The default IFileService is rooted at the programs directory, so relative program
		   // paths resolve there.
		   services.AddSingleton<IFileSystemPathProvider>(pathProvider);

		   // Path to use to load Programs.
		   services.AddSingleton<IFileService>(sp =>
		   {
			   var svc = new LinuxFileService(
				   sp.GetRequiredService<ILogger<LinuxFileService>>())
			   {
				   RootPath = pathProvider.GetDirectory("programs").Path
			   };
			   return svc;
		   });

		   // The watcher is started inside the factory, so it begins watching the first time it is
		   // resolved.
		   services.AddSingleton<DiskWatcher>(sp =>
		   {
			   var watcher = new DiskWatcher(pathProvider.GetDirectory("programs").Path, LinuxFileService.RemovableMounts,
				   sp.GetRequiredService<ILogger<DiskWatcher>>());
			   watcher.Start();
			   return watcher;
		   });

		   // The "system" key resolves a second file service, rooted at the path provider's "data"
		   // directory entry.
		   services.AddKeyedSingleton<IFileService>("system", (sp, _) =>
		   {
			   var svc = new LinuxFileService(
				   sp.GetRequiredService<ILogger<LinuxFileService>>())
			   {
				   RootPath = pathProvider.GetDirectory("data").Path
			   };
			   return svc;
		   });

		   return pathProvider;
		}
	}
}
