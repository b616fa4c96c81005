/*
 * Finishes application startup once the startup system update check has run. That check runs on
 * the UI thread, and its result goes into a TaskCompletionSource as two flags: whether startup
 * should continue and whether the controller check was completed. ContinueStartupAsync then
 * reloads the most recently used tube and navigates to a start page chosen from user settings. It
 * then either shows a preview dialog or starts a background task that plans system updates, runs
 * kernel cleanup or checks for application updates. WaitForControllerForUpdatesAsync serves both
 * phases: it configures the CS9010 service from stored settings, connects the endpoint and waits
 * until the service reports Ready.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Core.Navigation;
using Solsarel.Core.Updates;
using Solsarel.Core.Updates.Maintenance;
using Solsarel.Data;
using Solsarel.Gui.Avalonia.SingleWindowApplication;
using Solsarel.Industrial.Bus.Drivers;
using Solsarel.M50.Desktop.Configuration;
using Solsarel.M50.Desktop.Machine;
using Solsarel.M50.Desktop.Tech;
using Solsarel.M50.Desktop.ViewModels;
using Solsarel.M50.Desktop.ViewModels.Dialogs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;

namespace Solsarel.M50.Desktop
{
    public partial class App : Application
    {       
        /// <summary>
        /// Runs the system update check on the UI thread, then the rest of the startup.
        /// </summary>
        private async Task CheckStartupSystemUpdatesAsync(
            TaskCompletionSource<(bool ContinueStartup, bool ControllerCheckCompleted)> startupSystemCheck,
            SingleWindowApplicationMainWindowVm mainVm)
        {
            try
            {
                // The update check receives WaitForControllerForUpdatesAsync as a callback, so it
                // can bring up the controller itself. The second tuple field it returns is read
                // later to decide whether the background update task must call that method again.
                startupSystemCheck.TrySetResult(await Dispatcher.UIThread.InvokeAsync(() => StartupSystemUpdates.CheckAsync(mainVm,
                    _serviceProvider.GetRequiredService<IUpdateManager>(),
                    () => _serviceProvider.GetRequiredService<IFactory<SystemUpdateDialogVm>>().Create(),
                    WaitForControllerForUpdatesAsync)));
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Startup system update check failed");
                // A failed check still lets startup continue but reports the controller check as
                // not completed, so the background update task connects the controller itself.
                startupSystemCheck.TrySetResult((true, false));
            }

            // Both paths above set a result before this call, so the await on the task inside
            // ContinueStartupAsync completes immediately.
            await ContinueStartupAsync(startupSystemCheck);
        }

        /// <summary>
        /// Everything after the first await runs while the application is already live.
        /// </summary>
        private async Task ContinueStartupAsync(TaskCompletionSource<(bool ContinueStartup, bool ControllerCheckCompleted)> startupSystemCheck)
        {
            (bool continueStartup, bool controllerCheckCompleted) startupCheck = await startupSystemCheck.Task;
            // When the check asks to stop startup, none of the steps below run: no tube is loaded,
            // there is no navigation and there are no update checks.
            if (startupCheck.continueStartup)
            {
                var userConfig = _applicationSettings.Get<UserConfig>();
                var tubeController = _serviceProvider.GetRequiredService<TubeController>();
                var tubeFileHandler = _serviceProvider.GetRequiredService<IFileSerializationHandler<Tube>>();
                var recentFileManager = _serviceProvider.GetRequiredService<IRecentFileManager>();

                // Load last tube if available
                Tube? lastTube = null;
                var lastTubePath = recentFileManager.GetMostRecentFile();
                if (!string.IsNullOrWhiteSpace(lastTubePath))
                {
                    try
                    {
                        // A load that throws is logged and treated like having no recent tube, and
                        // a null result also leaves the tube controller untouched.
                        lastTube = await tubeFileHandler.LoadAsync(lastTubePath);
                        if (lastTube != null)
                        {
                            // Records the path the tube was read from on the loaded tube object.
                            lastTube.FileInfo = new FileInfo(lastTubePath);
                        }
                    }
                    catch (Exception ex)
                    {
                        lastTube = null;
                        _logger?.LogWarning(ex, "Failed to load last tube from path: {TubePath}", lastTubePath);
                    }
                }

                // Apply tube to TubeController if one was loaded
                if (lastTube != null)
                {
                    await tubeController.SetTube(lastTube);
                }

                // Example: "Part" with a tube loaded gives part/tube-details, and without one
                // gives part/tube-select. "Last" with a stored URL starting with "part" but no
                // active tube gives part/tube-select, while any other stored URL is used as is. An
                // unknown setting yields an empty string, and the check below then skips
                // navigation.
                string navUrl = userConfig.SelectedNavigationTarget switch
                {
                    "Part" => tubeController.ActiveState.Tube != null
                        ? "part/tube-details"
                        : "part/tube-select"
                    ,
                    "Single Bend" => "single/manual-mode",
                    "Last" => !string.IsNullOrEmpty(userConfig.LastNavigatedTargetUrl)
                              && userConfig.LastNavigatedTargetUrl.StartsWith("part", StringComparison.OrdinalIgnoreCase)
                              && tubeController.ActiveState.Tube == null
                        ? "part/tube-select"
                        : userConfig.LastNavigatedTargetUrl,
                    _ => string.Empty,
                };

                // An empty or null result, for example "Last" with no stored URL, leaves the
                // current page in place.
                if (!string.IsNullOrEmpty(navUrl))
                {
                    var navigator = _serviceProvider.GetRequiredService<IUrlNavigationService>();
                    // While the current URL contains "about" in any letter case, the start page is
                    // not applied, so that page stays open.
                    if (!navigator.GetCurrentUrl().Contains("about", StringComparison.OrdinalIgnoreCase))
                    {
                        // Navigation is marshalled onto the UI thread, as are all the dialogs
                        // shown later in this method.
                        await Dispatcher.UIThread.InvokeAsync(async () => await navigator.NavigateToUrl(navUrl));
                    }
                }

                // Handle preview/update modes
                if (_previewChangelogMode)
                {
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        var updateDialogVm = _serviceProvider.GetRequiredService<IFactory<ApplicationUpdateDialogVm>>();
                        var dialogService = _serviceProvider.GetRequiredService<IDialogService>();
                        var updateVm = updateDialogVm.Create();
                        // The preview dialog gets a description built from the running version and
                        // its changelog, with an empty hash and zero size, so no update file is
                        // referenced.
                        updateVm.UpdateDescription = new UpdateDescription
                        {
                            ApplicationId = "preview",
                            Version = _applicationVersionInfo.ApplicationVersion,
                            FileName = "preview",
                            Description = _applicationVersionInfo.ChangeLog,
                            SHA256 = string.Empty,
                            Size = 0
                        };
                        await dialogService.ShowDialogAsync(updateVm);
                    });
                }
                else if (_previewSystemUpdateMode)
                {
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        var systemUpdateDialogVm = _serviceProvider.GetRequiredService<IFactory<SystemUpdateDialogVm>>();
                        var dialogService = _serviceProvider.GetRequiredService<IDialogService>();
                        var systemUpdateVm = systemUpdateDialogVm.Create();
                        // PreviewMode is set before the dialog is shown, so the system update
                        // dialog opens in preview form.
                        systemUpdateVm.PreviewMode = true;
                        await dialogService.ShowDialogAsync(systemUpdateVm);
                    });
                }
                else
                {
                    // The task is discarded and startup does not wait for it, which is why
                    // everything inside is wrapped in its own try/catch.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            var updateManager = _serviceProvider.GetRequiredService<IUpdateManager>();
                            // Wait for controller connection before checking for updates
                            if (!startupCheck.controllerCheckCompleted)
                            {
                                // This connects the controller here only when the startup update
                                // check did not complete its controller check.
                                await WaitForControllerForUpdatesAsync();
                            }
                            
                            // The system update plan is only requested after the controller is
                            // ready, either from the startup check or from the call just above.
                            var plan = await updateManager.PlanSystemUpdateAsync();
                            if (plan.HasWork)
                            {
                                await Dispatcher.UIThread.InvokeAsync(async () =>
                                {
                                    var scheduleConfirmationDialogFactory =
                                        _serviceProvider.GetRequiredService<IFactory<SystemUpdateDialogVm>>();
                                    var dialogService = _serviceProvider.GetRequiredService<IDialogService>();
                                    var confirmationVm = scheduleConfirmationDialogFactory.Create();
                                    // The planned work is handed to the dialog, which is awaited
                                    // on the UI thread before the application update check below.
                                    confirmationVm.Plan = plan;
                                    await dialogService.ShowDialogAsync(confirmationVm);
                                });
                            }
                            else if (IsDeployedTarget())
                            {
                                // Kernel cleanup runs only when the plan has no work and
                                // IsDeployedTarget is true. Its failure is only logged, so the
                                // application update check still runs.
                                try
                                {
                                    var kernelCleanupService = _serviceProvider.GetRequiredService<KernelCleanupService>();
                                    await kernelCleanupService.RunAsync();
                                }
                                catch (Exception ex)
                                {
                                    _logger?.LogWarning(ex, "Kernel cleanup invocation failed (non-fatal)");
                                }
                            }

                            // Check for application updates
                            if (updateManager.CanProcessUpdate())
                            {
                                // This check runs whichever system update branch was taken above.
                                var update = await updateManager.CheckForUpdates();
                                // A null result means no application update is offered and no
                                // dialog is shown.
                                if (update != null)
                                {
                                    await Dispatcher.UIThread.InvokeAsync(async () =>
                                    {
                                        var updateDialogVm = _serviceProvider.GetRequiredService<IFactory<ApplicationUpdateDialogVm>>();
                                        var dialogService = _serviceProvider.GetRequiredService<IDialogService>();
                                        var updateVm = updateDialogVm.Create();
                                        updateVm.UpdateDescription = update;
                                        await dialogService.ShowDialogAsync(updateVm);
                                    });
                                }
                            }
                            else
                            {
                                _logger?.LogDebug("Skipping app update check - CanProcessUpdate returned false");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception not caught by an inner handler, including a failed
                            // controller connect, ends the background task here, and the remaining
                            // update steps are skipped.
                            _logger?.LogWarning(ex, "Error in automatic update check");
                        }
                    });
                }
            }
        }
        /// <summary>
        /// Applies clock, brightness, gain map, pump and spindle settings, then connects the CS9010
        /// endpoint. It throws if no gain map exists or if the connect fails.
        /// </summary>
        private async Task WaitForControllerForUpdatesAsync()
        {
            try
            {
                // A failed clock check is only logged, and configuration and connection still
                // proceed.
                await _serviceProvider.GetRequiredService<MachineClock>().CheckAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Clock check failed");
            }

            var cs9010Service = _serviceProvider.GetRequiredService<Cs9010Service>();

            // Ensure all components respect the user-configured LCD backlight level.
            var userConfig = _applicationSettings.Get<UserConfig>();
            var pumpSettings = _applicationSettings.Get<PumpSettings>();
            var spindleSettings = _applicationSettings.Get<SpindleEncoderSettings>();

            // Applies the stored LCD brightness percentage before the controller is connected.
            _serviceProvider.GetRequiredService<LinuxLcdBrightnessController>()
                .SetBrightness(userConfig.LcdBrightnessPercentage);

            var cylinderMaps = await _serviceProvider.GetRequiredService<IRepository<SingleAxisCylinderGainMap>>()
                .GetAllAsync(query => query);

            // The map whose name matches the configured CylinderSizeMap, ignoring case, is used;
            // otherwise the first stored map is used. If the repository returns no maps, First
            // throws and the method ends before connecting.
            var lockCylinderMap = cylinderMaps.FirstOrDefault(x =>
                                      string.Equals(x.MapName, userConfig.CylinderSizeMap, StringComparison.OrdinalIgnoreCase))
                                  ?? cylinderMaps.First();

            // Only an empty configured name is replaced and saved. A non-empty name that matched
            // no map keeps its stored value even though the first map is used.
            if (string.IsNullOrEmpty(userConfig.CylinderSizeMap))
            {
                userConfig.CylinderSizeMap = lockCylinderMap.MapName;
                try
                {
                    // A save failure is logged and the in-memory value stays, so the chosen map is
                    // still assigned below.
                    await _applicationSettings.SaveSettingsAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to save application settings after setting cylinder size map");
                }
            }

            cs9010Service.AssignGainMap(lockCylinderMap);
            // A zero or negative angle, for example -5, becomes 100 in the in-memory config only,
            // because no save follows it in this method.
            if(userConfig.LockRequiredAngle <= 0) userConfig.LockRequiredAngle = 100;
            cs9010Service.AssignPumpSettings(pumpSettings);
            cs9010Service.AssignSpindleEncoderSettings(spindleSettings);

            _logger.LogInformation("Connecting to CS9010 endpoint: {EndpointType}", _endpoint?.GetType().Name);
            var connectStopwatch = Stopwatch.StartNew();

            try
            {
                // A connect failure is logged with the elapsed time and rethrown, so the caller
                // sees it and the Ready wait below never starts.
                await _endpoint!.ConnectAsync(1000);
                
                connectStopwatch.Stop();
                _logger.LogInformation("CS9010 endpoint connected in {ElapsedMs}ms", connectStopwatch.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                connectStopwatch.Stop();
                _logger.LogError(ex, "CS9010 endpoint ConnectAsync failed after {ElapsedMs}ms", connectStopwatch.ElapsedMilliseconds);
                throw;
            }
            
            // Polls every 10 ms with no timeout or cancellation. The method returns only once the
            // service reaches Cs9010ConnectionState.Ready, and the caller's update check
            // waits until then.
            while (cs9010Service.ConnectionState != Cs9010ConnectionState.Ready)
            {
                await Task.Delay(10);
            }
        }
    }
}
