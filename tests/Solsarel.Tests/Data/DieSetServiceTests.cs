/*
 * Runs the die set service on a fresh fixture database for each test and checks favourite marking
 * and springback lookup. The service uses the fixture's repositories plus a favourite service on
 * the Favorite repository, so marking a die set shows it in the favourite-filtered list and
 * search, and clearing the mark removes it. The springback test creates parameter records for one
 * die set and material with two profiles and checks that entries are returned only for the record
 * they reference.
 */
using Solsarel.Domain.Bender;
using Solsarel.Domain.Common;
using Solsarel.M50.Desktop.Bender;
using Solsarel.M50.Desktop.Tech;

namespace Solsarel.Tests.Data;

public class DieSetServiceTests
{
    private static DieSetService CreateService(DataFixture db) => new(
        db.Repository<DieSet>(), db.Repository<DieSetMaterialProfileParameters>(), db.Repository<DieSetPressureScrewPosition>(),
        db.Repository<SpringBackEntry>(), new FavoriteService(db.Repository<Favorite>()));

    [Fact]
    public async Task Favourite_set_and_cleared_shows_in_favourite_queries()
    {
        using var db = new DataFixture();
        // Inserting sets Id and Guid on the inserted objects, so copies are inserted and the
        // shared sample array keeps its values.
        db.Repository<DieSet>().Insert(DieSetData.SampleData.Select(d => d.GetDeepCopy()));
        var service = CreateService(db);
        var dieSet = (await service.GetAllDieSetsAsync()).Single(d => d.Description == "Test Die 2");

        await service.SetDieSetIsFavoriteAsync(dieSet, true);

        Assert.Equal(dieSet.Guid, (await service.GetAllDieSetsAsync(isFavorite: true)).Single().Guid);
        // Search results wrap the die set, which is reached through Entity.
        Assert.Equal(dieSet.Guid, (await service.SearchDieSetsAsync(favoritesOnly: true)).Single().Entity.Guid);

        await service.SetDieSetIsFavoriteAsync(dieSet, false);

        Assert.Empty(await service.GetAllDieSetsAsync(isFavorite: true));
        // The flag reads false again once it is cleared.
        Assert.False(await service.GetDieSetIsFavorite(dieSet));
    }

    [Fact]
    public async Task Springback_entries_are_those_of_the_given_parameters()
    {
        using var db = new DataFixture();
        var service = CreateService(db);
        var dieSet = DieSetData.SampleData[0].GetDeepCopy();
        db.Repository<DieSet>().Insert(dieSet);
        var material = new Material { Name = "Steel", Notes = "" };
        db.Repository<Material>().Insert(material);
        var profileA = new MaterialProfileEntity { Description = "A", DimensionDescription = "", EncodedProfile = "R1O0.1W" };
        var profileB = new MaterialProfileEntity { Description = "B", DimensionDescription = "", EncodedProfile = "R2O0.1W" };
        db.Repository<MaterialProfileEntity>().Insert([profileA, profileB]);
        // Each profile gives its own parameter record, whose Id and Guid the springback entries
        // refer to.
        var parametersA = await service.GetDieSetMaterialProfileParametersAsync(dieSet, material, profileA);
        var parametersB = await service.GetDieSetMaterialProfileParametersAsync(dieSet, material, profileB);
        // The first entry's own Id equals parameters A's Id but it belongs to B.
        await service.InsertSpringBackEntryAsync(new SpringBackEntry { DieSetMaterialProfileParametersId = parametersB.Id, DieSetMaterialProfileParametersGuid = parametersB.Guid, BendAngle = 90, SpringAngle = 2 });
        await service.InsertSpringBackEntryAsync(new SpringBackEntry { DieSetMaterialProfileParametersId = parametersA.Id, DieSetMaterialProfileParametersGuid = parametersA.Guid, BendAngle = 45, SpringAngle = 1 });

        // Getting only the 45-degree entry shows the match is made on the entry's parameter
        // reference, not on the entry's own Id.
        var entries = await service.GetSpringBackEntriesAsync(parametersA);

        Assert.Equal(45, Assert.Single(entries).BendAngle);
    }
}
