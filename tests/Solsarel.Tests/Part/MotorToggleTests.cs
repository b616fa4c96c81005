using Solsarel.Industrial.Bus.Drivers;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.Tests.Part;

public class MotorToggleTests
{
    [Fact]
    public async Task Pump_tab_switches_the_pump_on_then_off_through_the_control_word()
    {
        using var part = await PartFixture.StartAsync();
        part.Drive.StopAutoPoll();
        var toggle = new MotorToggleVm(part.Drive);

        await toggle.OnActivatedAsync();
        Assert.Equal(0x1, await part.ReadDriveAsync(Cs9010ObjectIndex.ControlWord) & 0x3);

        // The drive now reports the pump running.
        part.Drive.ProcessData.StatusWord |= StatusWordBits.MotorIsOn;
        await toggle.OnActivatedAsync();
        Assert.Equal(0x2, await part.ReadDriveAsync(Cs9010ObjectIndex.ControlWord) & 0x3);
    }
}
