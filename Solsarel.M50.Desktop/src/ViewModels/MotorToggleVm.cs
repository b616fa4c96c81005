using Microsoft.Extensions.Logging;
using Solsarel.Core;
using Solsarel.Industrial.Bus.Drivers;

namespace Solsarel.M50.Desktop.ViewModels;

/// <summary>
/// The "Pump" tab: an action target with no view. Each activation switches the hydraulic pump to
/// the other state from the one the drive last reported (StatusWord MotorIsOn).
/// </summary>
public class MotorToggleVm : ViewModelBase
{
    private readonly Cs9010Service _cs9010Service;
    private readonly ILogger<MotorToggleVm>? _logger;

    public MotorToggleVm(Cs9010Service cs9010Service, ILogger<MotorToggleVm>? logger = null)
    {
        _cs9010Service = cs9010Service;
        _logger = logger;
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();

        var turnOn = !_cs9010Service.ProcessData.MotorOn;
        var response = await _cs9010Service.TrySetMotorState(turnOn);
        if (response != 0)
        {
            _logger?.LogWarning("Pump {State} request not taken by the drive ({Response})", turnOn ? "on" : "off", response);
        }
    }
}
