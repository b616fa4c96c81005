/*
 * Runs SingleBendVm on the fixture. Activation sends a 90° target. Entering 45 with a custom
 * springback of 2.5 changes the drive's program target to 47.5°, the angle plus the springback.
 * Deactivation saves the manual program to ManualTubePath, and the test loads it back to check
 * both values.
 */
using Avalonia.Headless.XUnit;
using Solsarel.Core.Parsing;
using Solsarel.Industrial.Bus.Drivers;
using Solsarel.M50.Desktop.Drivers;
using Solsarel.M50.Desktop.ViewModels;
using Solsarel.M50.Desktop.ViewModels.Bender;
using Solsarel.Tests.Library;

namespace Solsarel.Tests.Part;

public class SingleBendTests
{
    [AvaloniaFact]
    public async Task Single_bend_entered_with_a_custom_springback_runs_its_target_on_the_drive_and_is_kept_in_the_manual_program()
    {
        using var part = await PartFixture.StartAsync();
        var manualPath = Path.Combine(part.Directory, "manual_bend.jd2bnd");
        var formatter = new PlainFormatter();
        var single = new SingleBendVm(part.TubeController, part.TubeFiles, part.FileService, new PartDialogs(), new CalculatorParser(),
            formatter, null!, new BenderStatusVm(part.Drive, part.BendProgramController, part.TubeController, formatter),
            null!, null!, null!, new Factory<DieSetSelectionSummaryVm>(() => new()), null!, null!)
        {
            // The manual file lies inside the fixture's folder, so Dispose removes it.
            ManualTubePath = manualPath,
            LocalProgramsRootDirectoryPath = part.Directory
        };
        single.BindView();
        await single.OnActivatedAsync();
        // Read straight after activation without waiting: by then the 90° target is already on the
        // drive.
        Assert.Equal(M50Helpers.ConvertDegreesToEncoder(90), await part.ReadDriveAsync(Cs9010ObjectIndex.ProgramTarget));

        single.TargetAngleEntry.Value = "45";
        single.IsSpringbackCustom = true;
        single.SpringbackEntry.Value = "2.5";

        // The new target reaches the drive some time after the entries change, so the test polls.
        // 45 + 2.5 = 47.5.
        Assert.Equal(M50Helpers.ConvertDegreesToEncoder(47.5), await part.WaitForTargetAsync(M50Helpers.ConvertDegreesToEncoder(47.5)));
        await single.OnDeactivatedAsync();
        // The file is only checked after OnDeactivatedAsync, the point where the manual program is
        // written.
        var saved = await part.TubeFiles.LoadAsync(manualPath);
        Assert.Equal(45, saved!.Bends[0].BendAngleDegrees);
        Assert.Equal(2.5, saved.Bends[0].OverrideSpringBackAngleDegrees);
    }
}
