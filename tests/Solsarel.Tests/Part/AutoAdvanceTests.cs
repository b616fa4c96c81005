using Avalonia.Headless.XUnit;
using Solsarel.Core.Configuration;
using Solsarel.Industrial.Bus.Drivers;
using Solsarel.M50.Desktop.Configuration;
using Solsarel.M50.Desktop.Drivers;
using Solsarel.M50.Desktop.ViewModels;
using Solsarel.Tests.Diagnostics;

namespace Solsarel.Tests.Part;

public class AutoAdvanceTests
{
    /// <summary>
    /// Part > Bends with "automatically advance bend" on. The simulated drive moves the spindle; the
    /// test is the operator and the hydraulics: the extend pedal (Inputs), then pump off, pedal
    /// released and the die back at its load angle.
    /// </summary>
    [AvaloniaFact]
    public async Task Bends_tab_advances_to_the_next_bend_after_a_bend_is_made_and_the_die_returns()
    {
        using var part = await PartFixture.StartAsync();
        await part.TubeController.SetTube(PartFixture.NewTube("Rail", 10, 20));
        var select = new TubeBendSelectVm(new ApplicationSettings([new UserConfig { AutomaticallyAdvanceBend = true }]),
            part.BendProgramController, part.TubeController, part.Drive);
        var bends = part.NewBendsVm(part.TubeController, new PartDialogs(), select, null!);
        bends.BindView();
        await bends.OnActivatedAsync();

        await part.Drive.TrySetMotorState(true);
        Assert.True(await SimulatedDrive.Until(() => part.Drive.ProcessData.MoveDone
            && part.Drive.ProcessData.SpindlePosition >= 10));
        await part.Drive.TryWriteObjectAsync(Cs9010ObjectIndex.Inputs, (uint)InputWordBits.ExtendInput);
        Assert.True(await SimulatedDrive.Until(() => bends.BenderStatusVm.IsAutoAdvanceArmed));
        Assert.Equal(1, select.ActiveBendNumberVm);

        await part.Drive.TrySetMotorState(false);
        await part.Drive.TryWriteObjectAsync(Cs9010ObjectIndex.Inputs, 0u);
        await part.Drive.TryWriteObjectAsync(Cs9010ObjectIndex.SpindlePosition, 0u);

        Assert.True(await SimulatedDrive.Until(() => select.ActiveBendNumberVm == 2));
        Assert.Equal(M50Helpers.ConvertDegreesToEncoder(20), await part.WaitForTargetAsync(M50Helpers.ConvertDegreesToEncoder(20)));
        bends.UnbindView();
    }
}
