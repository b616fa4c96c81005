/*
 * Edits bends through TubeSummaryVm, which acts on TubeController. A bend is added to a two-bend
 * part, moved up, and then the first bend is deleted. The controller's bends must stay numbered 1
 * and 2, and the nodes must show the same angles as text.
 */
using Avalonia.Headless.XUnit;
using Solsarel.Core.Parsing;
using Solsarel.Gui.Avalonia.VirtualKeyboard;
using Solsarel.M50.Desktop.Tech;
using Solsarel.M50.Desktop.ViewModels;
using Solsarel.M50.Desktop.ViewModels.Bender;
using Solsarel.Tests.Library;

namespace Solsarel.Tests.Part;

public class TubeSummaryTests
{
    [AvaloniaFact]
    public async Task Bend_added_moved_up_and_deleted_on_the_Part_screen_keeps_the_bends_numbered_in_order()
    {
        using var part = await PartFixture.StartAsync();
        var controller = part.TubeController;
        await controller.SetTube(PartFixture.NewTube("Frame", 90, 45));
        var summary = new TubeSummaryVm(controller, new PartDialogs(), new CalculatorParser(), new PlainFormatter(), null!,
            new Factory<TubeBendNode>(() => new()), null!, null!, null!,
            new Factory<DieSetSelectionSummaryVm>(() => new()), new Factory<VirtualKeyboardVm>(() => new()));
        summary.BindView();

        // The new bend comes selected, and is moved up above the 45 degree bend.
        summary.AddBendCommand.Execute(null);
        // With two bends already in the part, the new one is numbered 3 and comes selected.
        Assert.Equal(3, summary.SelectedTubeBendNode?.BendNumber);
        await summary.MoveBendUpCommand.ExecuteAsync(null);
        // Deletion acts on the selected node, so the first node is selected explicitly.
        summary.SelectedTubeBendNode = summary.TubeBends[0];
        await summary.DeleteBendCommand.ExecuteAsync(null);

        var bends = controller.ActiveState.Tube!.Bends;
        Assert.Equal([90.0, 45.0], bends.Select(b => b.BendAngleDegrees));
        Assert.Equal([1, 2], bends.Select(b => b.BendNumber));
        // The node text comes from PlainFormatter, giving "90" rather than "90.0".
        Assert.Equal(["90", "45"], summary.TubeBends.Select(n => n.BendAngleDegrees));
    }
}
