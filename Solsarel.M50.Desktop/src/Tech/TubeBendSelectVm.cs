/*
 * Tracks which bend of the active tube is selected and, when the user setting allows it, moves to
 * the next bend on its own from Cs9010 process data. BindView subscribes to tube controller state
 * changes and to process data, and UnbindView removes both in reverse order. Each process-data
 * sample is checked on the UI thread. An extend with move done and a positive spindle position
 * arms `_bendTargetReached`. A later sample with both inputs off, a negative spindle position and
 * the flag still armed runs `SelectNextBendCommand`. Both select commands clear the flag, so each
 * advance needs a fresh extend.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Configuration;
using Solsarel.Industrial.Bus.Drivers;
using Solsarel.M50.Desktop.Configuration;

namespace Solsarel.M50.Desktop.Tech;

public partial class TubeBendSelectVm : ViewModelBase
{
    private readonly ApplicationSettings _applicationSettings;
    private readonly TubeController _tubeController;
    private readonly Cs9010Service _cs9010Service;

    /// <summary>
    /// Set when a bend stroke has extended and finished with a positive spindle position. It stays
    /// set until a select command clears it.
    /// </summary>
    private bool _bendTargetReached;
    /// <summary>
    /// Copied from UserConfig on each activation. While it is false, every process-data sample is
    /// ignored.
    /// </summary>
    private bool _autoAdvanceBendNumber;
    
    [ObservableProperty] private int _activeBendNumberVm;
    
    [ObservableProperty] private int _totalBendsVm;

    public TubeBendSelectVm(
        ApplicationSettings applicationSettings,
        TubeController tubeController,
        Cs9010Service cs9010Service)
    {
        _applicationSettings = applicationSettings;
        _tubeController = tubeController;
        _cs9010Service = cs9010Service;
    }

    public override void BindView()
    {
        base.BindView();
        _tubeController.StateChanged += TubeControllerOnStateChanged;
        _cs9010Service.ProcessDataReceived += Cs9010ServiceOnProcessDataReceived;
    }

    private void Cs9010ServiceOnProcessDataReceived(object? sender, Cs9010ProcessData? e)
    {
        // The checks and the command run inside a post to the UI thread, so the flag is read and
        // written only there.
        Dispatcher.UIThread.Post(async () =>
        {
            if (!_cs9010Service.Connected)
            {
                return;
            }

            if (!_autoAdvanceBendNumber)
            {
                return;
            }

            // Example: ExtendInput true, MoveDone true and SpindlePosition 5 with the flag clear
            // sets the flag. Then RetractInput false, ExtendInput false and SpindlePosition -3
            // with the flag set runs the else branch.
            if (e is not null 
                && e.ExtendInput 
                && e.MoveDone
                && e.SpindlePosition > 0 
                && _bendTargetReached == false)
            {
                _bendTargetReached = true;
            }
            else if(e is not null
                    && e.RetractInput == false
                    && e.ExtendInput == false
                    && e.SpindlePosition < 0
                    && _bendTargetReached)
            {
                
                // This goes through SelectNextBend, which clears the flag before asking the
                // controller to move on.
                await SelectNextBendCommand.ExecuteAsync(null);
            }
        });
        
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        
        var userConfig = _applicationSettings.Get<UserConfig>();
        _autoAdvanceBendNumber = userConfig.AutomaticallyAdvanceBend;
        
        // Fills the counts from the current state now, so the view doesn't wait for the next
        // StateChanged event.
        UpdateVms(_tubeController.ActiveState);
    }

    public override async Task OnDeactivatedAsync()
    {
        await base.OnDeactivatedAsync();
    }

    public override void UnbindView()
    {
        _cs9010Service.ProcessDataReceived -= Cs9010ServiceOnProcessDataReceived;
        _tubeController.StateChanged -= TubeControllerOnStateChanged;
        base.UnbindView();
    }
    
    private void TubeControllerOnStateChanged(object? sender, TubeControllerState e)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Invoke blocks the raising thread until the properties are updated.
            Dispatcher.UIThread.Invoke(() =>
            {
                UpdateVms(e);
            });

            return;
        }

        UpdateVms(e);
    }

    private void UpdateVms(TubeControllerState state)
    {
        // A missing tube shows 0 bends, and a missing bend shows bend number 0.
        TotalBendsVm = state.Tube?.Bends.Count ?? 0;
        ActiveBendNumberVm = state.Bend?.BendNumber ?? 0;
    }

    [RelayCommand]
    private async Task SelectNextBend()
    {
        _bendTargetReached = false;
        await _tubeController.SelectNextBend();
    }

    [RelayCommand]
    private async Task SelectPreviousBend()
    {
        _bendTargetReached = false;
        await _tubeController.SelectPreviousBend();
    }
}
