/*
 * Page view model for working through a tube's bends, composed of a bend selector, bender status
 * and a selected-bend view, with read-only tube name, material and profile text taken from
 * TubeController.ActiveState. Binding and activation are forwarded to the three children, and the
 * selector's auto-advance arming is relayed to the status view. Each controller state change
 * raises the text notifications and requeries the Adjust command on the UI thread. Adjust opens a
 * dialog and writes a spring-back override for one bend or for every bend with the same angle,
 * then rebuilds the controller's parameters.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.M50.Desktop.ViewModels.Dialogs;
using Solsarel.M50.Desktop.Tech;

namespace Solsarel.M50.Desktop.ViewModels;

public partial class TubeBendsVm : ViewModelBase
{
    private readonly TubeController _tubeController;
    private readonly IDialogService _dialogService;
    private readonly IFactory<AdjustDialogVm> _adjustDialogVmFactory;

    /// <summary>
    /// These values have no backing field; the UI learns of changes only through the notifications
    /// raised in TubeControllerOnStateChanged.
    /// </summary>
    public string TubeName => _tubeController.ActiveState.Tube?.Name ?? string.Empty;

    public string TubeMaterial =>
        _tubeController.ActiveState.Material?.Name ?? string.Empty;
    public string TubeMaterialProfile =>
        _tubeController.ActiveState.Profile?.FullDescription ?? string.Empty;
    
    public TubeBendVm SelectedBendVm { get; init; }
    
    public TubeBendSelectVm TubeBendSelectVm { get; init; }

    public BenderStatusVm BenderStatusVm { get; init; }

    public TubeBendsVm(
        TubeController tubeController,
        IDialogService dialogService,
        TubeBendVm tubeBendVm,
        BenderStatusVm benderStatusVm,
        TubeBendSelectVm tubeBendSelectVm,
        IFactory<AdjustDialogVm> adjustDialogVmFactory
    )
    {
        _tubeController = tubeController;
        _dialogService = dialogService;
        _adjustDialogVmFactory = adjustDialogVmFactory;

        BenderStatusVm = benderStatusVm;
        BenderStatusVm.ShowIndexerData = true;

        TubeBendSelectVm = tubeBendSelectVm;

        SelectedBendVm = tubeBendVm;
    }

    public override void BindView()
    {
        base.BindView();

        // The status view learns of arming only through this relay.
        TubeBendSelectVm.AutoAdvanceArmedChanged += TubeBendSelectVmOnAutoAdvanceArmedChanged;
        TubeBendSelectVm.BindView();
        BenderStatusVm.BindView();
        SelectedBendVm.BindView();

        _tubeController.StateChanged += TubeControllerOnStateChanged;
    }

    public override void UnbindView()
    {
        // Teardown runs in roughly the reverse order of BindView.
        _tubeController.StateChanged -= TubeControllerOnStateChanged;

        TubeBendSelectVm.AutoAdvanceArmedChanged -= TubeBendSelectVmOnAutoAdvanceArmedChanged;
        // After unsubscribing, no later false event can arrive, so the indicator is cleared here
        // to keep it from staying lit.
        BenderStatusVm.IsAutoAdvanceArmed = false;
        SelectedBendVm.UnbindView();
        BenderStatusVm.UnbindView();
        TubeBendSelectVm.UnbindView();

        base.UnbindView();
    }

    private void TubeBendSelectVmOnAutoAdvanceArmedChanged(object? sender, bool isArmed)
    {
        BenderStatusVm.IsAutoAdvanceArmed = isArmed;
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();

        await TubeBendSelectVm.OnActivatedAsync();
        await BenderStatusVm.OnActivatedAsync();
        await SelectedBendVm.OnActivatedAsync();

        // The controller state may already allow Adjust without any StateChanged being raised, so
        // the command is requeried on each activation.
        AdjustCommand.NotifyCanExecuteChanged();
    }

    public override async Task OnDeactivatedAsync()
    {
        // Children are deactivated in the reverse order of their activation.
        await SelectedBendVm.OnDeactivatedAsync();
        await BenderStatusVm.OnDeactivatedAsync();
        await TubeBendSelectVm.OnDeactivatedAsync();

        await base.OnDeactivatedAsync();
    }

    private void TubeControllerOnStateChanged(object? sender, TubeControllerState e)
    {
        UiThreadHelper.RunOnUiThread(() =>
        {
            OnPropertyChanged(nameof(TubeName));
            OnPropertyChanged(nameof(TubeMaterial));
            OnPropertyChanged(nameof(TubeMaterialProfile));
            AdjustCommand.NotifyCanExecuteChanged();
        });
    }

    /// <summary>
    /// All five parts are needed to fill the dialog; Adjust repeats the check because the state can
    /// change between CanExecute and execution.
    /// </summary>
    private bool CanAdjust() => 
        _tubeController.ActiveState.BendDieSet != null &&
        _tubeController.ActiveState.Material != null &&
        _tubeController.ActiveState.Profile != null &&
        _tubeController.ActiveState.Tube != null && 
        _tubeController.ActiveState.Bend != null;

    [RelayCommand(CanExecute = nameof(CanAdjust))]
    private async Task Adjust()
    {
        if (_tubeController.ActiveState.BendDieSet == null ||
            _tubeController.ActiveState.Material == null ||
            _tubeController.ActiveState.Profile == null ||
            _tubeController.ActiveState.Tube == null ||
            _tubeController.ActiveState.Bend == null)
        {
            return;
        }

        AdjustDialogVm adjustDialog = _adjustDialogVmFactory.Create();
        adjustDialog.DieSet = _tubeController.ActiveState.BendDieSet;
        adjustDialog.Material = _tubeController.ActiveState.Material;
        adjustDialog.Profile = _tubeController.ActiveState.Profile;
        // Measured starts equal to target, and adjusted starts equal to the current spring angle,
        // so an unchanged dialog proposes no correction.
        adjustDialog.TargetBendAngle = _tubeController.ActiveState.Bend.BendAngleDegrees;
        adjustDialog.MeasuredBendAngle = _tubeController.ActiveState.Bend.BendAngleDegrees;
        adjustDialog.StartingSpringAngle = _tubeController.ActiveState.SpringAngle;
        adjustDialog.AdjustedSpringAngle = _tubeController.ActiveState.SpringAngle;

        // Captured before the dialog is awaited, so the override targets the bend shown when the
        // dialog opened even if the active bend changes meanwhile.
        var bendNumber = _tubeController.ActiveState.Bend.BendNumber;

        await _dialogService.ShowDialogAsync(adjustDialog);

        // Any result other than these two writes no override.
        if (adjustDialog.Result == AdjustDialogResult.AdjustBend)
        {
            //individual bend
            TubeControllerBendCommandArgs<double?> args =
                new ()
                {
                    BendNumber = bendNumber,
                    Argument = adjustDialog.AdjustedSpringAngle
                };

            await _tubeController.SetBendOverrideSpringBackAngle(args);
        }
        else if (adjustDialog.Result == AdjustDialogResult.AdjustPart)
        {
           //multiple bends with this bend angle
           TubeControllerMultipleBendSpringBackCommandArgs args =
               new()
               {
                   BendAngle = adjustDialog.TargetBendAngle,
                   SpringAngle = adjustDialog.AdjustedSpringAngle,
               };

           await _tubeController.SetMultipleBendsOverrideSpringBackAngle(args);
        }

        // Runs for every dialog outcome, including when no override was written.
        await _tubeController.RebuildStateParameters();
    }
}
