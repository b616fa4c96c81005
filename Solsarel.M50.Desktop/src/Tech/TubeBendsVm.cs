/*
 * Builds the tube bend screen from three child view models and the tube controller's active state.
 * Bind and activate calls pass to the children in one order, and unbind and deactivate calls pass
 * in the reverse order. The tube name, material and profile are read live from `ActiveState`, and
 * StateChanged re-raises their change notifications. The Adjust command opens a dialog filled from
 * the active bend. It then writes the chosen spring-back override to the controller and rebuilds
 * the controller's parameters.
 */
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.M50.Desktop.ViewModels;
using Solsarel.M50.Desktop.ViewModels.Dialogs;

namespace Solsarel.M50.Desktop.Tech;

public partial class TubeBendsVm : ViewModelBase
{
    private readonly TubeController _tubeController;
    private readonly IDialogService _dialogService;
    private readonly IFactory<AdjustDialogVm> _adjustDialogVmFactory;

    /// <summary>
    /// Read from ActiveState on each access, so the view updates only when
    /// TubeControllerOnStateChanged raises PropertyChanged. A missing tube yields an empty string.
    /// </summary>
    public string TubeName => _tubeController.ActiveState.Tube?.Name ?? string.Empty;

    public string TubeMaterial => _tubeController.ActiveState.Material?.Name ?? string.Empty;

    public string TubeMaterialProfile => _tubeController.ActiveState.Profile?.FullDescription ?? string.Empty;

    public TubeBendVm SelectedBendVm { get; init; }
    
    public TubeBendSelectVm TubeBendSelectVm { get; init; }
    
    public BenderStatusVm BenderStatusVm { get; init; }

    public TubeBendsVm(
        TubeController tubeController,
        IDialogService dialogService,
        TubeBendVm tubeBendVm,
        BenderStatusVm benderStatusVm,
        TubeBendSelectVm tubeBendSelectVm,
        IFactory<AdjustDialogVm> adjustDialogVmFactory)
    {
        _tubeController = tubeController;
        _dialogService = dialogService;
        _adjustDialogVmFactory = adjustDialogVmFactory;
        BenderStatusVm = benderStatusVm;
        // Makes the status view model show indexer data on this screen.
        BenderStatusVm.ShowIndexerData = true;
        TubeBendSelectVm = tubeBendSelectVm;
        SelectedBendVm = tubeBendVm;
    }

    public override void BindView()
    {
        base.BindView();
        TubeBendSelectVm.BindView();
        BenderStatusVm.BindView();
        SelectedBendVm.BindView();
        // Subscribes only after all children are bound, and UnbindView removes this subscription
        // first.
        _tubeController.StateChanged += TubeControllerOnStateChanged;
    }

    public override void UnbindView()
    {
        _tubeController.StateChanged -= TubeControllerOnStateChanged;
        SelectedBendVm.UnbindView();
        BenderStatusVm.UnbindView();
        TubeBendSelectVm.UnbindView();
        base.UnbindView();
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        await TubeBendSelectVm.OnActivatedAsync();
        await BenderStatusVm.OnActivatedAsync();
        await SelectedBendVm.OnActivatedAsync();
        
        // Re-evaluates CanAdjust against the current ActiveState so the Adjust button's enabled
        // state is correct on activation.
        AdjustCommand.NotifyCanExecuteChanged();
    }

    public override async Task OnDeactivatedAsync()
    {
        await SelectedBendVm.OnDeactivatedAsync();
        await BenderStatusVm.OnDeactivatedAsync();
        await TubeBendSelectVm.OnDeactivatedAsync();
        await base.OnDeactivatedAsync();
    }

    private void TubeControllerOnStateChanged(object? sender, TubeControllerState e)
    {
        // Property notifications and the CanExecute refresh run on the UI thread because they
        // update bound controls.
        UiThreadHelper.RunOnUiThread(() =>
        {
            OnPropertyChanged(nameof(TubeName));
            OnPropertyChanged(nameof(TubeMaterial));
            OnPropertyChanged(nameof(TubeMaterialProfile));
            AdjustCommand.NotifyCanExecuteChanged();
        });
    }

    private bool CanAdjust()
    {
        // Adjust is enabled only when the die set, material, profile, tube and bend are all
        // present.
        return _tubeController.ActiveState.BendDieSet is not null
               && _tubeController.ActiveState.Material is not null
               && _tubeController.ActiveState.Profile is not null
               && _tubeController.ActiveState.Tube is not null
               && _tubeController.ActiveState.Bend is not null;
    }

    [RelayCommand(CanExecute = nameof(CanAdjust))]
    private async Task Adjust()
    {
        // Checked again at run time because ActiveState may have changed since CanAdjust was last
        // evaluated.
        if (_tubeController.ActiveState.BendDieSet is null
            || _tubeController.ActiveState.Material is null
            || _tubeController.ActiveState.Profile is null
            || _tubeController.ActiveState.Tube is null
            || _tubeController.ActiveState.Bend is null)
        {
            return;
        }

        var adjustDialog = _adjustDialogVmFactory.Create();
        adjustDialog.DieSet = _tubeController.ActiveState.BendDieSet;
        adjustDialog.Material = _tubeController.ActiveState.Material;
        adjustDialog.Profile = _tubeController.ActiveState.Profile;
        // Measured starts equal to target, and adjusted spring starts equal to starting spring, so
        // the dialog opens showing no correction.
        adjustDialog.TargetBendAngle = _tubeController.ActiveState.Bend.BendAngleDegrees;
        adjustDialog.MeasuredBendAngle = _tubeController.ActiveState.Bend.BendAngleDegrees;
        adjustDialog.StartingSpringAngle = _tubeController.ActiveState.SpringAngle;
        adjustDialog.AdjustedSpringAngle = _tubeController.ActiveState.SpringAngle;

        // Captured before awaiting the dialog, so the single-bend override targets the bend that
        // was active when the dialog opened, even if the selection changes meanwhile.
        var bendNumber = _tubeController.ActiveState.Bend.BendNumber;

        await _dialogService.ShowDialogAsync(adjustDialog);

        // AdjustBend overrides the spring angle of this one bend number. AdjustPart passes the
        // target bend angle with the spring angle to the multiple-bend override.
        if (adjustDialog.Result == AdjustDialogResult.AdjustBend)
        {
            var bendDefinition = new TubeControllerBendCommandArgs<double?>()
            {
                BendNumber = bendNumber,
                Argument = adjustDialog.AdjustedSpringAngle,
            };

            await _tubeController.SetBendOverrideSpringBackAngle(bendDefinition);
        }
        else if (adjustDialog.Result == AdjustDialogResult.AdjustPart)
        {
            var bendDefinition = new TubeControllerMultipleBendSpringBackCommandArgs()
            {
                BendAngle = adjustDialog.TargetBendAngle,
                SpringAngle = adjustDialog.AdjustedSpringAngle,
            };

            await _tubeController.SetMultipleBendsOverrideSpringBackAngle(bendDefinition);
        }

        // Runs after every dialog result, including one that matched neither branch.
        await _tubeController.RebuildStateParameters();
    }
}
