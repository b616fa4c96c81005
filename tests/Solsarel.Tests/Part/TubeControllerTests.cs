/*
 * Tests TubeController against the simulated drive. A part saves and reloads, and a second save of
 * an unchanged part writes nothing. A bend's target is its angle plus its springback override, and
 * the target follows the next bend. A bend handed over before connection is sent once the drive is
 * Ready. Springback set by angle reaches only the bends of that angle.
 */
using Solsarel.Industrial.Bus.Drivers;
using Solsarel.M50.Desktop.Drivers;
using Solsarel.M50.Desktop.Tech;

namespace Solsarel.Tests.Part;

public class TubeControllerTests
{
    [Fact]
    public async Task Part_saved_to_its_file_loads_back_and_an_unchanged_part_is_not_written_again()
    {
        using var part = await PartFixture.StartAsync();
        var path = Path.Combine(part.Directory, "bracket.jd2bnd");
        var tube = PartFixture.NewTube("Bracket", 90, 45);
        tube.FileInfo = new FileInfo(path);
        await part.TubeController.SetTube(tube);

        await part.TubeController.SetTubeDescriptionCommand.ExecuteAsync("left side");
        // The description change makes the part differ from its file, so this save writes it.
        await part.TubeController.CheckAndSaveTubeAsync();
        var loaded = await part.TubeFiles.LoadAsync(path);

        Assert.NotNull(loaded);
        Assert.True(loaded.ValueEquals(tube));
        Assert.Equal("left side", loaded.Description);

        // After the file is deleted, a second save with nothing changed must not recreate it.
        File.Delete(path);
        await part.TubeController.CheckAndSaveTubeAsync();
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task Bend_run_sends_bend_plus_springback_to_the_drive_and_follows_the_next_bend()
    {
        using var part = await PartFixture.StartAsync();
        var controller = part.TubeController;
        await controller.SetTube(PartFixture.NewTube("Rail", 90, 45));
        // Only bend 1 gets an override; bend 2 keeps none.
        await controller.SetBendOverrideSpringBackAngle(new TubeControllerBendCommandArgs<double?> { BendNumber = 1, Argument = 2.5 });

        await controller.EnableControl(true);

        // 90 + 2.5 = 92.5 degrees, converted to encoder counts.
        Assert.Equal(M50Helpers.ConvertDegreesToEncoder(92.5), await part.ReadDriveAsync(Cs9010ObjectIndex.ProgramTarget));
        // The Enable bit must be set in the control word; the other bits are ignored.
        Assert.NotEqual(0u, await part.ReadDriveAsync(Cs9010ObjectIndex.ControlWord) & (uint)ControlWordBits.Enable);

        await controller.SelectNextBend();

        // Bend 2 has no override, so its target is exactly 45°.
        Assert.Equal(M50Helpers.ConvertDegreesToEncoder(45), await part.ReadDriveAsync(Cs9010ObjectIndex.ProgramTarget));
        Assert.Equal(2, part.BendProgramController.ActiveProgram?.BendNumber);
    }

    [Fact]
    public async Task Bend_handed_over_before_the_drive_is_ready_is_sent_once_it_is()
    {
        // The drive is not connected, so EnableControl below runs before any link exists.
        using var part = await PartFixture.StartAsync(connect: false);
        await part.TubeController.SetTube(PartFixture.NewTube("Rail", 45));
        await part.TubeController.EnableControl(true);

        await part.ConnectAsync();

        // The pending bend is sent only after Ready, so the test polls instead of reading once.
        Assert.Equal(M50Helpers.ConvertDegreesToEncoder(45), await part.WaitForTargetAsync(M50Helpers.ConvertDegreesToEncoder(45)));
        Assert.NotEqual(0u, await part.ReadDriveAsync(Cs9010ObjectIndex.ControlWord) & (uint)ControlWordBits.Enable);
    }

    [Fact]
    public async Task Springback_set_for_a_bend_angle_reaches_every_bend_of_that_angle_only()
    {
        using var part = await PartFixture.StartAsync();
        var controller = part.TubeController;
        await controller.SetTube(PartFixture.NewTube("Loop", 90, 45, 90));

        await controller.SetMultipleBendsOverrideSpringBackAngle(new TubeControllerMultipleBendSpringBackCommandArgs { BendAngle = 90, SpringAngle = 3 });

        // The angles are 90, 45 and 90, so the overrides become 3, none and 3.
        Assert.Equal([3.0, null, 3.0], controller.ActiveState.Tube.Bends.Select(b => b.OverrideSpringBackAngleDegrees));
        // The active bend is bend 1: 90 + 3 = 93.
        Assert.Equal(93, controller.ActiveState.TargetAngle);
    }
}
