/*
 * Runs die set management against a database fixture. A die set is created through the edit
 * dialog, the selected die set is then edited, and finally it is found with the selection filter.
 * OperatorDialogService stands in for the operator: before a dialog's Okay runs, each Fill sets
 * the values that dialog should get.
 */
using Avalonia.Headless.XUnit;
using Solsarel.Core.Parsing;
using Solsarel.Domain.Bender;
using Solsarel.Domain.Common;
using Solsarel.M50.Desktop.Bender;
using Solsarel.M50.Desktop.Tech;
using Solsarel.M50.Desktop.ViewModels.Bender;
using Solsarel.M50.Desktop.ViewModels.Dialogs;
using Solsarel.Tests.Data;

namespace Solsarel.Tests.Library;

public class DieSetManagementTests
{
    [AvaloniaFact]
    public async Task Die_set_created_edited_and_found_by_the_filter()
    {
        using var db = new DataFixture();
        var service = new DieSetService(db.Repository<DieSet>(), db.Repository<DieSetMaterialProfileParameters>(),
            db.Repository<DieSetPressureScrewPosition>(), db.Repository<SpringBackEntry>(), new FavoriteService(db.Repository<Favorite>()));
        var dialogs = new OperatorDialogService();
        var management = new DieSetManagementVm(service, dialogs,
            new Factory<DieSetSelectionFilterVm>(() => new DieSetSelectionFilterVm(service, LibraryTestKit.ProfileEditVm())),
            new Factory<DieSetEditDialogVm>(() => new DieSetEditDialogVm(new CalculatorParser(), new PlainFormatter(),
                new Factory<Solsarel.M50.Desktop.ViewModels.ProfileEditVm>(LibraryTestKit.ProfileEditVm))));

        // The create dialog gets only text entries, and the assertion below expects the mixed
        // number 4 1/2 to become a centerline radius of 4.5.
        dialogs.Fill = vm =>
        {
            var edit = (DieSetEditDialogVm)vm;
            edit.PartNumberVm.Value = "123456-A";
            edit.NominalSizeVm.Value = "Test die";
            edit.ClrVm.Value = "4 1/2";
            edit.AngleVm.Value = "180";
            edit.IsFavorite = true;
            return Task.CompletedTask;
        };
        await management.CreateCommand.ExecuteAsync(null);

        // Only a die set marked favorite comes back with isFavorite true, and creating it also
        // makes it the management view's selection.
        var created = Assert.Single(await service.GetAllDieSetsAsync(isFavorite: true));
        Assert.Equal(("123456-A", 4.5, 180.0), (created.PartNumber, created.CenterlineRadius, created.Angle));
        Assert.Equal(created.Guid, management.SelectedDieSet?.DieSet.Guid);

        // Edit works on the selected die set and changes only its nominal size, which the filter
        // below reads back as the description.
        dialogs.Fill = vm =>
        {
            ((DieSetEditDialogVm)vm).NominalSizeVm.Value = "Edited die";
            return Task.CompletedTask;
        };
        await management.EditCommand.ExecuteAsync(null);

        var filter = new DieSetSelectionFilterVm(service, LibraryTestKit.ProfileEditVm());
        // The part number filter matches 123456 against 123456-A, while 999 matches nothing and
        // empties the grid.
        filter.PartNumberVm.Value = "123456";
        await filter.FilterDieSetListCommand.ExecuteAsync(null);
        Assert.Equal("Edited die", Assert.Single(filter.DieSetGridSource.Items).DieSet.Description);

        filter.PartNumberVm.Value = "999";
        await filter.FilterDieSetListCommand.ExecuteAsync(null);
        Assert.Empty(filter.DieSetGridSource.Items);
    }
}
