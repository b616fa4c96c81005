using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Solsarel.Core;
using Solsarel.Core.Updates;
using Solsarel.Gui.Avalonia.SingleWindowApplication;
using Solsarel.Industrial.Bus.Drivers;
using Solsarel.Industrial.Bus.Serial;

namespace Solsarel.M50.Desktop.ViewModels;

/// <summary>
/// The "Updates" tab, shown only with --debug-app-updates: triggers simulated application and
/// firmware updates and sets the failure switches of the DebugUpdateManager and the simulated
/// drive. Without those (a normal start) the switches do nothing.
/// </summary>
public partial class UpdateDebugVm : ViewModelBase
{
    private readonly IUpdateManager _updateManager;
    private readonly DebugUpdateManager? _debugUpdateManager;
    private readonly Cs9010Service _cs9010Service;
    private readonly SimulatedPacketEndpoint? _simulatedEndpoint;
    private readonly IApplicationControl _applicationControl;
    private readonly ILogger<UpdateDebugVm> _logger;

    public UpdateDebugVm(IUpdateManager updateManager, Cs9010Service cs9010Service,
        IPacketEndpoint<ChecksumPacket> endpoint, IApplicationControl applicationControl, ILogger<UpdateDebugVm> logger)
    {
        _updateManager = updateManager;
        // On a normal start these casts give null. The switches then read as false or 0, and
        // setting them does nothing.
        _debugUpdateManager = updateManager as DebugUpdateManager;
        _cs9010Service = cs9010Service;
        // Same as above: null unless the endpoint is the simulator.
        _simulatedEndpoint = endpoint as SimulatedPacketEndpoint;
        _applicationControl = applicationControl;
        _logger = logger;
    }

    [ObservableProperty] private string _currentState = string.Empty;
    [ObservableProperty] private bool _isAppUpdateInProgress;
    [ObservableProperty] private bool _isSystemUpdateInProgress;
    [ObservableProperty] private Cs9010ConnectionState _connectionState;

    public bool ForceUpdateAvailable
    {
        get => _debugUpdateManager?.ForceUpdateAvailable ?? false;
        set => SetDebug(m => m.ForceUpdateAvailable = value);
    }

    public bool SimulateDownloadFailure
    {
        get => _debugUpdateManager?.SimulateDownloadFailure ?? false;
        set => SetDebug(m => m.SimulateDownloadFailure = value);
    }

    public bool SimulateVerificationFailure
    {
        get => _debugUpdateManager?.SimulateVerificationFailure ?? false;
        set => SetDebug(m => m.SimulateVerificationFailure = value);
    }

    public bool SimulateInstallFailure
    {
        get => _debugUpdateManager?.SimulateInstallFailure ?? false;
        set => SetDebug(m => m.SimulateInstallFailure = value);
    }

    public int DownloadDelayMs
    {
        get => _debugUpdateManager?.SimulatedDownloadDelayMs ?? 0;
        set => SetDebug(m => m.SimulatedDownloadDelayMs = value);
    }

    public bool SimulateFirmwareUpdateFailure
    {
        get => _simulatedEndpoint?.SimulateFirmwareUpdateFailure ?? false;
        set => SetSimulator(e => e.SimulateFirmwareUpdateFailure = value);
    }

    public bool SimulateDeviceTimeout
    {
        get => _simulatedEndpoint?.SimulateTimeout ?? false;
        set => SetSimulator(e => e.SimulateTimeout = value);
    }

    public bool SimulateChecksumFailure
    {
        get => _simulatedEndpoint?.SimulateChecksumFailure ?? false;
        set => SetSimulator(e => e.SimulateChecksumFailure = value);
    }

    /// <summary>
    /// Sets both ends of the simulator's reply delay, so every reply takes this long.
    /// </summary>
    public int ResponseDelayMs
    {
        get => _simulatedEndpoint?.Profile.MaxResponseDelayMs ?? 0;
        // The chained assignment sets Max first and then Min to the same value. Example: 200 gives
        // Min 200 and Max 200, and the getter reads Max.
        set => SetSimulator(e => e.Profile.MinResponseDelayMs = e.Profile.MaxResponseDelayMs = value);
    }

    public string SimulatedFirmwareVersion
    {
        get => _simulatedEndpoint?.SimulatedFirmwareVersion ?? string.Empty;
        set => SetSimulator(e => e.SimulatedFirmwareVersion = value);
    }

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so each setter notifies for itself.
    /// Nothing is notified when the debug manager is absent.
    /// </summary>
    private void SetDebug(Action<DebugUpdateManager> set, [CallerMemberName] string? propertyName = null)
    {
        if (_debugUpdateManager == null) return;
        set(_debugUpdateManager);
        OnPropertyChanged(propertyName);
    }

    private void SetSimulator(Action<SimulatedPacketEndpoint> set, [CallerMemberName] string? propertyName = null)
    {
        if (_simulatedEndpoint == null) return;
        set(_simulatedEndpoint);
        OnPropertyChanged(propertyName);
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        RefreshState();
    }

    [RelayCommand]
    private void RefreshState()
    {
        IsAppUpdateInProgress = _updateManager.IsApplicationUpdateInProgress();
        IsSystemUpdateInProgress = _updateManager.IsSystemUpdateInProgress();
        ConnectionState = _cs9010Service.ConnectionState;
        // On a normal start this replaces any message Report has just set, so only the hint is
        // shown.
        if (_debugUpdateManager == null || _simulatedEndpoint == null)
            CurrentState = "Not in debug mode: start with --debug-app-updates to simulate updates.";
    }

    private void Report(string state)
    {
        _logger.LogInformation("[DEBUG] {State}", state);
        CurrentState = state;
        // Refreshing after every report keeps the in-progress flags and connection state in step
        // with the message.
        RefreshState();
    }

    [RelayCommand]
    private async Task TriggerFakeAppUpdate()
    {
        var description = await _updateManager.CheckForUpdates();
        if (description == null)
        {
            Report("No application update available.");
            return;
        }

        Report($"Application update {description.Version} found, processing...");
        // ProgramRestart is passed as a callback, so processing the update may restart the
        // program.
        await _updateManager.ProcessUpdate(description, _applicationControl.ProgramRestart);
        Report($"Application update {description.Version} processed.");
    }

    [RelayCommand]
    private async Task TriggerFakeFirmwareUpdate()
    {
        Report("Firmware update started...");
        // The firmware result is awaited before the final Report. In between, progress messages
        // overwrite CurrentState.
        Report(DescribeFirmwareResult(await UpdateFirmwareWithFakeFileAsync()));
    }

    /// <summary>
    /// Starts a firmware update and, while it runs, asks for an application update, which the
    /// update manager must turn away.
    /// </summary>
    [RelayCommand]
    private async Task SimulateRaceCondition()
    {
        // Not awaited yet, so the application-update request below overlaps the running firmware
        // update.
        var firmwareTask = UpdateFirmwareWithFakeFileAsync();
        await TriggerFakeAppUpdate();
        // Captured before awaiting the firmware task, because its progress messages overwrite
        // CurrentState.
        var appState = CurrentState;
        Report($"{appState} / {DescribeFirmwareResult(await firmwareTask)}");
    }

    /// <summary>
    /// Marks an application update as running, then asks for a firmware update, which the update
    /// manager must refuse. The application-update flag stays set until the program restarts.
    /// </summary>
    [RelayCommand]
    private async Task SimulateReverseRace()
    {
        try
        {
            _updateManager.SetApplicationUpdateInProgress();
        }
        catch (InvalidOperationException e)
        {
            // A refusal is shown as its message, and no firmware update is attempted.
            Report(e.Message);
            return;
        }

        Report(DescribeFirmwareResult(await UpdateFirmwareWithFakeFileAsync()));
    }

    /// <summary>
    /// Uploads a small random image, so the whole update runs against the simulated drive.
    /// </summary>
    private async Task<FirmwareUpdateResult> UpdateFirmwareWithFakeFileAsync()
    {
        var path = Path.Combine(Path.GetTempPath(), "m50_debug_firmware.henx");
        // The 1024 bytes are random each call. Only the update flow matters here, not the image
        // content.
        var image = new byte[1024];
        Random.Shared.NextBytes(image);
        await File.WriteAllBytesAsync(path, image);

        return await _updateManager.UpdateFirmwareAsync(path,
            statusMessage: new Progress<string>(message => CurrentState = message));
    }

    private static string DescribeFirmwareResult(FirmwareUpdateResult result) =>
        result.Success ? "Firmware update succeeded." : $"Firmware update failed: {result.ErrorMessage}";
}
