/*
 * Adds a springback entry through the stock parameters edit dialog, types its spring angle on the
 * virtual keypad, and reads it back from the die set service. The parameters record comes from the
 * service for a sample die set, a material and a profile inserted into the fixture's database. The
 * keypad instance is shared with the dialog, so accepting on it edits the selected cell.
 */
using Avalonia.Headless.XUnit;
using Solsarel.Core.Parsing;
using Solsarel.Domain.Bender;
using Solsarel.Domain.Common;
using Solsarel.Gui.Avalonia.VirtualKeyboard;
using Solsarel.M50.Desktop.Bender;
using Solsarel.M50.Desktop.Tech;
using Solsarel.M50.Desktop.ViewModels.Dialogs;
using Solsarel.Tests.Data;

namespace Solsarel.Tests.Library;

public class SpringBackEditTests
{
    [AvaloniaFact]
    public async Task Springback_entry_added_and_edited_on_the_keypad_is_saved_for_the_stock_parameters()
    {
        using var db = new DataFixture();
        var service = new DieSetService(db.Repository<DieSet>(), db.Repository<DieSetMaterialProfileParameters>(),
            db.Repository<DieSetPressureScrewPosition>(), db.Repository<SpringBackEntry>(), new FavoriteService(db.Repository<Favorite>()));
        var dieSet = DieSetData.SampleData[0].GetDeepCopy();
        db.Repository<DieSet>().Insert(dieSet);
        var material = new Material { Name = "Steel", Notes = "" };
        db.Repository<Material>().Insert(material);
        var profile = new MaterialProfileEntity { Description = "A", DimensionDescription = "", EncodedProfile = "R1O0.1W" };
        db.Repository<MaterialProfileEntity>().Insert(profile);
        // This parameters record is the one the dialog edits and the one the saved entries are
        // queried by at the end.
        var parameters = await service.GetDieSetMaterialProfileParametersAsync(dieSet, material, profile);
        var keypad = new VirtualKeyboardVm();
        var dialog = new DieSetStockParametersEditDialogVm(service, new CalculatorParser(), new PlainFormatter(), keypad)
        {
            DieSetMaterialProfileParameters = parameters
        };
        await dialog.OnActivatedAsync();

        // The new row comes selected on its spring angle cell, so the keypad edits that value.
        await dialog.AddSpringBackEntryCommand.ExecuteAsync(null);
        keypad.Entry = "2 1/2";
        keypad.AcceptCommand.Execute(null);
        // Accepting the keypad starts the update command without waiting for it; awaiting its
        // ExecutionTask makes the save finish before the query, and the null-forgiving operator
        // assumes the accept did start it.
        await dialog.UpdateSpringBackEntryCommand.ExecutionTask!;

        var saved = Assert.Single(await service.GetSpringBackEntriesAsync(parameters));
        // The mixed number 2 1/2 parses to 2.5.
        Assert.Equal(2.5, saved.SpringAngle);
    }
}
