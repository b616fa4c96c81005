using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Solsarel.Core;
using Solsarel.Industrial.Bus.Drivers;
using Solsarel.M50.Desktop.Bender;
using Solsarel.M50.Desktop.Tech;

namespace Solsarel.M50.Desktop.ViewModels;

/// <summary>
/// The bender's live state beside the bend screens: the die's angle past the load angle, the
/// running program's target, which way the ram moves, the pump, and (in part mode) where the
/// indexer must be for the active bend. Follows the drive's process data while a view is bound.
/// </summary>
public partial class BenderStatusVm : ViewModelBase
{
    private readonly Cs9010Service _cs9010Service;
    private readonly BendProgramController _bendProgramController;
    private readonly TubeController _tubeController;
    private readonly IStringFormatter _stringFormatter;

    [ObservableProperty] private string _bendAngle = string.Empty;
    [ObservableProperty] private string _targetAngle = string.Empty;
    [ObservableProperty] private string _indexAngle = string.Empty;
    [ObservableProperty] private string _indexPosition = string.Empty;
    [ObservableProperty] private BenderMotionState _motionState;
    [ObservableProperty] private bool _isPumpOn;
    [ObservableProperty] private bool _isAutoAdvanceArmed;
    [ObservableProperty] private bool _showIndexerData;

    public BenderStatusVm(Cs9010Service cs9010Service, BendProgramController bendProgramController,
        TubeController tubeController, IStringFormatter stringFormatter)
    {
        _cs9010Service = cs9010Service;
        _bendProgramController = bendProgramController;
        _tubeController = tubeController;
        _stringFormatter = stringFormatter;
    }

    public override void BindView()
    {
        base.BindView();
        _cs9010Service.ProcessDataReceived += Cs9010ServiceOnProcessDataReceived;
        _cs9010Service.ConnectionStateChanged += Cs9010ServiceOnConnectionStateChanged;
        // The live angle and pump state come from the drive's process data, which only flows while polled.
        _cs9010Service.StartAutoPoll();
    }

    public override void UnbindView()
    {
        _cs9010Service.ProcessDataReceived -= Cs9010ServiceOnProcessDataReceived;
        _cs9010Service.ConnectionStateChanged -= Cs9010ServiceOnConnectionStateChanged;
        _cs9010Service.StopAutoPoll();
        base.UnbindView();
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        Update(_cs9010Service.ProcessData);
    }

    // StartAutoPoll does nothing before the drive is Ready, so a view bound earlier (a start on a
    // bend page) or through a lost connection starts its polling here.
    private void Cs9010ServiceOnConnectionStateChanged(object? sender, Cs9010ConnectionState state)
    {
        if (state == Cs9010ConnectionState.Ready)
            _cs9010Service.StartAutoPoll();
    }

    private void Cs9010ServiceOnProcessDataReceived(object? sender, Cs9010ProcessData e) =>
        Dispatcher.UIThread.Post(() => Update(e));

    private void Update(Cs9010ProcessData data)
    {
        var program = _bendProgramController.ActiveProgram;
        BendAngle = _stringFormatter.FormatAngle(BendAngleCalculator.Calculate(data.SpindlePosition, program));
        TargetAngle = program is null ? string.Empty : _stringFormatter.FormatAngle(program.TargetAngle);
        MotionState = data.ExtendOutput ? BenderMotionState.Extending
            : data.RetractOutput ? BenderMotionState.Retracting
            : data.MoveDone ? BenderMotionState.Stopped
            : BenderMotionState.Idle;
        IsPumpOn = data.MotorOn;

        var bend = _tubeController.ActiveState.Bend;
        IndexAngle = bend is null ? string.Empty : _stringFormatter.FormatAngle(bend.IndexerAngleDegrees);
        IndexPosition = bend is null ? string.Empty : _stringFormatter.FormatLength(bend.IndexerPosition);
    }
}
