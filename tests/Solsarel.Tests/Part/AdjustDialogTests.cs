/*
 * Checks the Adjust dialog's springback correction end to end. A springback entry of 2 degrees for
 * a 90 degree bend is stored and a two-bend tube is set on the controller. The Adjust command then
 * opens the dialog, where a measured angle of 88 is entered. The PartDialogs hook fills the dialog
 * while it is open, and the theory's second case also moves the controller to the next bend before
 * the dialog closes. In both cases the correction must land on the bend that was current when
 * Adjust started.
 */
using Avalonia.Headless.XUnit;
using Solsarel.Core.Configuration;
using Solsarel.Core.Parsing;
using Solsarel.Domain.Bender;
using Solsarel.Domain.Common;
using Solsarel.Domain.MaterialProfiles;
using Solsarel.Gui.Avalonia.VirtualKeyboard;
using Solsarel.M50.Desktop.Bender;
using Solsarel.M50.Desktop.Tech;
using Solsarel.M50.Desktop.ViewModels;
using Solsarel.M50.Desktop.ViewModels.Dialogs;
using Solsarel.Tests.Data;
using Solsarel.Tests.Library;

namespace Solsarel.Tests.Part;

public class AdjustDialogTests
{
    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Springback_adjusted_from_the_measured_angle_in_the_Adjust_dialog_reaches_the_bend(bool bendMovesOnWhileOpen)
    {
        // The part fixture supplies the tube files, bend program controller, drive and bends view
        // model, and both fixtures are disposed when the test ends.
        using var part = await PartFixture.StartAsync();
        using var db = new DataFixture();
        var favorites = new FavoriteService(db.Repository<Favorite>());
        var categories = new CategoryService(db.Repository<Category>());
        var dieSets = new DieSetService(db.Repository<DieSet>(), db.Repository<DieSetMaterialProfileParameters>(),
            db.Repository<DieSetPressureScrewPosition>(), db.Repository<SpringBackEntry>(), favorites);
        var dieSet = DieSetData.SampleData[0].GetDeepCopy();
        db.Repository<DieSet>().Insert(dieSet);
        var material = new Material { Name = "Steel", Notes = "" };
        db.Repository<Material>().Insert(material);
        var profile = new MaterialProfileEntity { Description = "A", DimensionDescription = "", EncodedProfile = "R1O0.1W" };
        db.Repository<MaterialProfileEntity>().Insert(profile);
        var parameters = await dieSets.GetDieSetMaterialProfileParametersAsync(dieSet, material, profile);
        // Bend angle 90 with spring angle 2 is the only springback entry, so a 90 degree bend
        // targets 90 + 2 = 92.
        await dieSets.InsertSpringBackEntryAsync(new SpringBackEntry
        {
            DieSetMaterialProfileParametersId = parameters!.Id, DieSetMaterialProfileParametersGuid = parameters.Guid,
            BendAngle = 90, SpringAngle = 2
        });

        var controller = new TubeController(part.TubeFiles,
            new MaterialService(db.Repository<Material>(), db.Repository<MaterialCategory>(), categories, favorites),
            new MaterialProfileService(db.Repository<MaterialProfileEntity>(), db.Repository<MaterialProfileCategory>(), categories, favorites),
            dieSets, part.BendProgramController);
        // The tube carries the ids and guids of the inserted material, profile and die set, and
        // the 92 asserted below shows the stored springback reaching it.
        var tube = PartFixture.NewTube("Rail", 90, 90);
        (tube.MaterialId, tube.MaterialGuid) = (material.Id, material.Guid);
        (tube.MaterialProfileId, tube.MaterialProfileGuid) = (profile.Id, profile.Guid);
        (tube.DefaultDieSetId, tube.DefaultDieSetGuid) = (dieSet.Id, dieSet.Guid);
        await controller.SetTube(tube);
        Assert.Equal(92, controller.ActiveState.TargetAngle);

        var formatter = new PlainFormatter();
        var dialogs = new PartDialogs();
        var bends = part.NewBendsVm(controller, dialogs,
            new TubeBendSelectVm(new ApplicationSettings(), part.BendProgramController, controller, part.Drive),
            new Factory<AdjustDialogVm>(() => new AdjustDialogVm(dieSets, new CalculatorParser(), formatter, new VirtualKeyboardVm())));
        dialogs.OnDialog = async dialog =>
        {
            // The first bend came out at 88: the springback grows by the 2 degrees it fell short.
            var adjust = (AdjustDialogVm)dialog;
            adjust.MeasuredBendAngleVm.Value = "88";
            adjust.AdjustBendCommand.Execute(null);
            // The part moves on to bend 2 while the dialog is open; the correction still belongs to bend 1.
            if (bendMovesOnWhileOpen)
                await controller.SelectNextBend();
        };

        await bends.AdjustCommand.ExecuteAsync(null);

        // Bend 1 gets an override of 4, the stored 2 plus the 2 degrees by which the measured 88
        // fell short of 90, and bend 2 keeps no override.
        Assert.Equal([4.0, null], controller.ActiveState.Tube!.Bends.Select(b => b.OverrideSpringBackAngleDegrees));
        // When the part has moved on, the target is bend 2's, still 90 + 2 = 92; otherwise it is
        // bend 1's, 90 + 4 = 94.
        Assert.Equal(bendMovesOnWhileOpen ? 92 : 94, controller.ActiveState.TargetAngle);
    }
}
