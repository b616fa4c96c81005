/*
 * Combines the ram load test and the LCD brightness test into one page and forwards every
 * lifecycle call to both children. Binding and activation run the base first, then ram, then LCD.
 * Unbinding and deactivation run in the reverse order, so each child is released before the base.
 */
using System.Threading.Tasks;
using Solsarel.Core;

namespace Solsarel.M50.Desktop.ViewModels;

/// <summary>
/// The "Tests" tab of the Testing workspace: the ram load cycle and the LCD brightness sweep on
/// one page.
/// </summary>
public class MachineEmiTestingVm : ViewModelBase
{
    public MachineEmiTestingVm(MachineRamEmiTestingVm machineRamEmiTesting,
        MachineLcdBrightnessEmiTestingVm machineLcdBrightnessEmiTesting)
    {
        MachineRamEmiTesting = machineRamEmiTesting;
        MachineLcdBrightnessEmiTesting = machineLcdBrightnessEmiTesting;
    }

    public MachineRamEmiTestingVm MachineRamEmiTesting { get; }
    public MachineLcdBrightnessEmiTestingVm MachineLcdBrightnessEmiTesting { get; }

    public override void BindView()
    {
        base.BindView();
        MachineRamEmiTesting.BindView();
        MachineLcdBrightnessEmiTesting.BindView();
    }

    /// <summary>
    /// Runs in the reverse order of BindView, so the last child bound is the first one unbound.
    /// </summary>
    public override void UnbindView()
    {
        MachineLcdBrightnessEmiTesting.UnbindView();
        MachineRamEmiTesting.UnbindView();
        base.UnbindView();
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        await MachineRamEmiTesting.OnActivatedAsync();
        await MachineLcdBrightnessEmiTesting.OnActivatedAsync();
    }

    /// <summary>
    /// The LCD child cancels any running sweep here, before the ram child and then the base
    /// deactivate.
    /// </summary>
    public override async Task OnDeactivatedAsync()
    {
        await MachineLcdBrightnessEmiTesting.OnDeactivatedAsync();
        await MachineRamEmiTesting.OnDeactivatedAsync();
        await base.OnDeactivatedAsync();
    }
}
