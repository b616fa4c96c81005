using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Solsarel.Core;
using Solsarel.Industrial.Bus.Drivers;

namespace Solsarel.M50.Desktop.ViewModels;

/// <summary>
/// Shows the drive's IO bits, PWM duty and encoder value as its process data reports them. The
/// page polls process data while it is active.
/// </summary>
public partial class MachineIoDiagnosticsVm : ViewModelBase
{
    private readonly Cs9010Service _m50Service;

    public MachineIoDiagnosticsVm(Cs9010Service m50Service)
    {
        _m50Service = m50Service;
        Inputs = CreateRows<InputWordBits>();
        Outputs = CreateRows<OutputWordBits>();
    }

    public ObservableCollection<MachineIoVm> Inputs { get; }
    public ObservableCollection<MachineIoVm> Outputs { get; }

    [ObservableProperty] private uint _maxDutyCycle;
    [ObservableProperty] private uint _assignedDutyCycle;
    [ObservableProperty] private int _encoderValue;
    // The power status words come with the process data, but their scaling is not known here, so
    // these stay at zero.
    [ObservableProperty] private double _inputSourceVoltage;
    [ObservableProperty] private double _inputSourceCurrent;
    [ObservableProperty] private double _encoderSourceVoltage;
    [ObservableProperty] private double _encoderSourceCurrent;

    private static ObservableCollection<MachineIoVm> CreateRows<TBits>() where TBits : struct, Enum
    {
        // One row per named bit, numbered from 1 in bit order.
        return new ObservableCollection<MachineIoVm>(Enum.GetValues<TBits>()
            .Select(bit => Convert.ToUInt32(bit))
            .Where(mask => mask != 0)
            .OrderBy(mask => mask)
            .Select((mask, i) => new MachineIoVm(i + 1, Enum.GetName(typeof(TBits), mask)!, mask)));
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        _m50Service.ProcessDataReceived += OnProcessDataReceived;
        _m50Service.StartAutoPoll();
    }

    public override async Task OnDeactivatedAsync()
    {
        _m50Service.StopAutoPoll();
        _m50Service.ProcessDataReceived -= OnProcessDataReceived;
        await base.OnDeactivatedAsync();
    }

    /// <summary>
    /// Raised from the polling thread, so the values are copied and then posted to the UI thread.
    /// </summary>
    private void OnProcessDataReceived(object? sender, Cs9010ProcessData e)
    {
        var inputs = (uint)e.Inputs;
        var outputs = (uint)e.Outputs;
        var duty = e.PwmDutyCycle;
        var encoder = e.EncoderSensorPositionCounts;
        var maxDuty = _m50Service.ObjectDictionary.PwmMaximumDutyCount;

        Dispatcher.UIThread.Post(() =>
        {
            foreach (var row in Inputs)
                row.IsActive = (inputs & row.Mask) != 0;
            foreach (var row in Outputs)
                row.IsActive = (outputs & row.Mask) != 0;
            AssignedDutyCycle = duty;
            MaxDutyCycle = maxDuty;
            EncoderValue = encoder;
        });
    }
}
