using Solsarel.Industrial.Bus.Drivers;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.Tests.Part;

public class MotorToggleTests
{
    [Fact]
    public async Task Pump_tab_switches_the_pump_on_then_off_through_the_control_word()
    {
        using var part = await PartFixture.StartAsync();
        var toggle = new MotorToggleVm(part.Drive);

        await toggle.OnActivatedAsync();
        Assert.Equal((uint)ControlWordBits.MotorOn, await part.ReadDriveAsync(Cs9010ObjectIndex.ControlWord) & (uint)(ControlWordBits.MotorOn | ControlWordBits.MotorOff));

        // The drive reports the pump running in its status word (read as the poll does), and the
        // next tap switches it off.
        Assert.Equal(0, await part.Drive.TryReadProcessDataAsync(1000));
        Assert.True(part.Drive.ProcessData.MotorOn);
        await toggle.OnActivatedAsync();
        Assert.Equal((uint)ControlWordBits.MotorOff, await part.ReadDriveAsync(Cs9010ObjectIndex.ControlWord) & (uint)(ControlWordBits.MotorOn | ControlWordBits.MotorOff));
    }
}
