/*
 * Shows the active bend number and bend count and drives automatic advance to the next bend. Each
 * process-data frame from the Cs9010 service is posted to the UI thread and fed to an
 * AutoAdvanceBendTrigger, together with an indexer angle computed from the spindle position and
 * the active program. When the trigger requests an advance, TubeController selects the next bend.
 * One busy flag keeps manual and automatic selection from overlapping. The trigger is reset on
 * selection, deactivation, loss of the Ready connection state and any change of the selected bend.
 */
using System;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Configuration;
using Solsarel.Industrial.Bus.Drivers;
using Solsarel.M50.Desktop.Bender;
using Solsarel.M50.Desktop.Configuration;
using Solsarel.M50.Desktop.Tech;
using System.Threading.Tasks;

namespace Solsarel.M50.Desktop.ViewModels;

public partial class TubeBendSelectVm(
    ApplicationSettings applicationSettings,
    BendProgramController bendProgramController,
    TubeController tubeController,
    Cs9010Service cs9010Service) : ViewModelBase
{
    /// <summary>
    /// Zero means no bend is selected.
    /// </summary>
    [ObservableProperty] private int _activeBendNumberVm;
    [ObservableProperty] private int _totalBendsVm;
    [ObservableProperty] private bool _isAutoAdvanceArmed;

    private readonly AutoAdvanceBendTrigger _autoAdvanceBendTrigger = new();
    private readonly ApplicationSettings _applicationSettings = applicationSettings;
    private readonly BendProgramController _bendProgramController = bendProgramController;
    private readonly TubeController _tubeController = tubeController;
    private readonly Cs9010Service _cs9010Service = cs9010Service;
    /// <summary>
    /// Read from UserConfig on each activation, so a changed setting takes effect on the next
    /// activation.
    /// </summary>
    private bool _autoAdvanceBendNumber;
    private bool _bendSelectionInProgress;
    private bool _isActive;

    public event EventHandler<bool>? AutoAdvanceArmedChanged;

    public override void BindView()
    {
        base.BindView();

        _tubeController.StateChanged += TubeControllerOnStateChanged;
        _cs9010Service.ProcessDataReceived += Cs9010ServiceOnProcessDataReceived;
        _cs9010Service.ConnectionStateChanged += Cs9010ServiceOnConnectionStateChanged;
    }

    public override void UnbindView()
    {
        _cs9010Service.ConnectionStateChanged -= Cs9010ServiceOnConnectionStateChanged;
        _cs9010Service.ProcessDataReceived -= Cs9010ServiceOnProcessDataReceived;
        _tubeController.StateChanged -= TubeControllerOnStateChanged;

        base.UnbindView();
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();

        //Application-level bend options, not TubeController state.
        UserConfig userConfig = _applicationSettings.Get<UserConfig>();

        _autoAdvanceBendNumber = userConfig.AutomaticallyAdvanceBend;
        // Clears any arming left from an earlier activation before frames are accepted again.
        ResetAutoAdvanceTrigger();
        _isActive = true;

        UpdateVms(_tubeController.ActiveState);
    }

  

    private void Cs9010ServiceOnProcessDataReceived(object? sender, Cs9010ProcessData e)
    {
        // Posting keeps every trigger and flag access on the UI thread; the guards are evaluated
        // when the posted work runs, not when the frame arrives.
        Dispatcher.UIThread.Post(async () =>
        {
            if (!_isActive || _bendSelectionInProgress || _cs9010Service.ConnectionState != Cs9010ConnectionState.Ready)
            {
                return;
            }

            if (!_autoAdvanceBendNumber || _tubeController.ActiveState.Bend == null)
            {
                return;
            }

            double indexerAngle = BendAngleCalculator.Calculate(e.SpindlePosition, _bendProgramController.ActiveProgram);
            AutoAdvanceBendTriggerResult result = _autoAdvanceBendTrigger.Observe(
                e.ExtendInput,
                e.RetractInput,
                e.MoveDone,
                e.SpindlePosition,
                indexerAngle);

            // The indicator is mirrored on every processed frame, even when no advance is
            // requested.
            IsAutoAdvanceArmed = _autoAdvanceBendTrigger.ShowAdvanceIndicator;

            if (result == AutoAdvanceBendTriggerResult.AdvanceRequested)
            {
                await AdvanceBendAutomatically();
            }
        });
    }

    public override async Task OnDeactivatedAsync()
    {
        _isActive = false;
        ResetAutoAdvanceTrigger();
        await base.OnDeactivatedAsync();
    }

    private void Cs9010ServiceOnConnectionStateChanged(object? sender, Cs9010ConnectionState e)
    {
        if (e != Cs9010ConnectionState.Ready)
        {
            // Any state other than Ready drops the partly observed cycle, so the next cycle starts
            // from scratch after reconnecting.
            Dispatcher.UIThread.Post(ResetAutoAdvanceTrigger);
        }
    }

    [RelayCommand]
    private async Task SelectNextBend()
    {
        // A request made while another selection is still awaited is dropped, not queued.
        if (_bendSelectionInProgress)
        {
            return;
        }

        _bendSelectionInProgress = true;
        try
        {
            // Resetting before the change keeps a cycle observed on the old bend from advancing
            // the newly selected one.
            ResetAutoAdvanceTrigger();
            await _tubeController.SelectNextBend();
        }
        finally
        {
            _bendSelectionInProgress = false;
        }
    }

    [RelayCommand]
    private async Task SelectPreviousBend()
    {
        if (_bendSelectionInProgress)
        {
            return;
        }

        _bendSelectionInProgress = true;
        try
        {
            ResetAutoAdvanceTrigger();
            await _tubeController.SelectPreviousBend();
        }
        finally
        {
            _bendSelectionInProgress = false;
        }
    }

    private async Task AdvanceBendAutomatically()
    {
        if (_bendSelectionInProgress)
        {
            return;
        }

        _bendSelectionInProgress = true;
        // Zero stands for no bend; for example, if bend 3 is still active after the call, the
        // trigger is re-armed.
        int startingBendNumber = _tubeController.ActiveState.Bend?.BendNumber ?? 0;
        try
        {
            //SelectNextBend is not guaranteed to raise StateChanged, so ActiveState must not be the busy flag.
            await _tubeController.SelectNextBend();
        }
        finally
        {
            _bendSelectionInProgress = false;

            //If TubeController rejected/ignored the selection, re-arm for the next stable part exit.
            if ((_tubeController.ActiveState.Bend?.BendNumber ?? 0) == startingBendNumber)
            {
                ResetAutoAdvanceTrigger();
            }
        }
    }

    private void ResetAutoAdvanceTrigger()
    {
        _autoAdvanceBendTrigger.Reset();
        IsAutoAdvanceArmed = false;
    }

    /// <summary>
    /// The generated setter calls this only when the value actually changes, so parents receive one
    /// event per transition.
    /// </summary>
    partial void OnIsAutoAdvanceArmedChanged(bool value)
    {
        AutoAdvanceArmedChanged?.Invoke(this, value);
    }

    private void TubeControllerOnStateChanged(object?          sender,
                                              TubeControllerState e)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Invoke runs synchronously, so the thread that raised StateChanged waits until the
            // counters are updated.
            Dispatcher.UIThread.Invoke(() =>
            {
                UpdateVms(e);
            });

            return;
        };

        UpdateVms(e);
    }

    private void UpdateVms(TubeControllerState state)
    {
        int selectedBendNumber = state.Bend?.BendNumber ?? 0;
        // A previous value of 0 marks no earlier selection, so going from 0 to 1 keeps the
        // trigger, while going from 2 to 3 resets it.
        if (ActiveBendNumberVm != 0 && ActiveBendNumberVm != selectedBendNumber)
        {
            ResetAutoAdvanceTrigger();
        }
        // With no tube loaded the total is 0.
        TotalBendsVm = state.Tube?.Bends.Count ?? 0;
        ActiveBendNumberVm = selectedBendNumber;
    }
}

//ViewModel for selecting and displaying the active bends of a tube.
