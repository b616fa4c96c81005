/*
 * Drives the diagnostics view models against the simulated drive. The IO view shows the motor
 * output active after the pump is switched on, the packet view lists a successful object read and
 * hides it under the errors-only filter, and the object test writes a value and reads it back. The
 * first two run as headless Avalonia tests and poll with SimulatedDrive.Until, since their updates
 * arrive asynchronously.
 */
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.Logging.Abstractions;
using Solsarel.Industrial.Bus.Drivers;
using Solsarel.Industrial.Bus.Serial;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.Tests.Diagnostics;

public class DiagnosticsTests
{
    [AvaloniaFact]
    public async Task IoDiagnosticsShowsTheMotorOutputWhileThePumpIsOn()
    {
        var drive = await SimulatedDrive.StartAsync();
        var vm = new MachineIoDiagnosticsVm(drive.Service);
        // The view model is activated before the drive changes and deactivated at the end.
        await vm.OnActivatedAsync();

        // 0 is the result these tests expect from a successful drive call, here and for the object
        // read below.
        Assert.Equal(0, await drive.Service.TrySetMotorState(true));

        // Outputs are found by their bit name, taken with nameof.
        var motor = vm.Outputs.Single(o => o.Description == nameof(OutputWordBits.MotorOutput));
        Assert.True(await SimulatedDrive.Until(() => motor.IsActive));
        Assert.False(vm.Outputs.Single(o => o.Description == nameof(OutputWordBits.ExtendOutput)).IsActive);
        await vm.OnDeactivatedAsync();
    }

    [AvaloniaFact]
    public async Task PacketCaptureListsAnObjectReadAndTheErrorFilterHidesIt()
    {
        var drive = await SimulatedDrive.StartAsync();
        var vm = new PacketDiagnosticsVm(drive.Capture, null!, null!, null!, NullLogger<PacketDiagnosticsVm>.Instance);
        await vm.OnActivatedAsync();

        Assert.Equal(0, (await drive.Service.TryReadObjectAsync(Cs9010ObjectIndex.FirmwareVersion)).response);
        Assert.True(await SimulatedDrive.Until(() =>
            vm.Source.Items.Any(t => t.Transaction.Type == PacketType.ReadObject && !t.IsError)));

        // The filter takes effect at once; the assertion after it does not poll.
        vm.SelectedFilterIndex = (int)PacketFilterMode.ErrorsOnly;
        Assert.DoesNotContain(vm.Source.Items, t => t.Transaction.Type == PacketType.ReadObject);
        await vm.OnDeactivatedAsync();
    }

    [Fact]
    public async Task ObjectTestWritesAValueAndReadsItBack()
    {
        var drive = await SimulatedDrive.StartAsync();
        var vm = new ObjectReadWriteTestVm(drive.Service) { ObjectIndex = (int)Cs9010ObjectIndex.Kp, ObjectValue = 1234 };

        await vm.WriteObjectCommand.ExecuteAsync(null);
        // Cleared before the read, so 1234 can only come back from the drive.
        vm.ObjectValue = 0;
        await vm.ReadObjectCommand.ExecuteAsync(null);

        Assert.Equal(1234, vm.ObjectValue);
        Assert.Equal(0, vm.ObjectEditResponse);
        Assert.Equal("Object Access Successful", vm.ObjectValueMessage);
    }
}
