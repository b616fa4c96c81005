/*
 * Tests the material and category services over a DataFixture database that has been seeded with
 * the default material categories. They cover assigning a category and marking a favourite, a
 * material added through the selection filter appearing exactly once, and renaming a category
 * together with its descendants. The view-model tests run under Avalonia's headless test runner.
 */
using Avalonia.Headless.XUnit;
using Solsarel.Domain.Common;
using Solsarel.M50.Desktop.Tech;
using Solsarel.M50.Desktop.ViewModels;
using Solsarel.M50.Desktop.ViewModels.Dialogs;
using Solsarel.Tests.Data;

namespace Solsarel.Tests.Library;

public class MaterialServiceTests
{
    /// <summary>The default material categories and the services over them, as App wires them.</summary>
    private static (CategoryService, MaterialService) Services(DataFixture db)
    {
        // Deep copies are inserted, so each fixture gets its own category objects rather than the
        // shared static defaults.
        db.Repository<Category>().Insert(CategoryData.DefaultMaterialCategories.Select(c => c.GetDeepCopy()));
        var categories = new CategoryService(db.Repository<Category>());
        // The material service keeps category membership in its own MaterialCategory repository
        // and favourites through a FavoriteService.
        return (categories, new MaterialService(db.Repository<Material>(), db.Repository<MaterialCategory>(), categories,
            new FavoriteService(db.Repository<Favorite>())));
    }

    [Fact]
    public async Task Material_put_in_a_category_and_marked_favourite()
    {
        using var db = new DataFixture();
        var (categories, service) = Services(db);
        // "Material/Steel" comes from the seeded defaults; the null-forgiving operator assumes
        // that lookup succeeds.
        var category = (await categories.GetCategoryByPathAsync("Material/Steel"))!;
        var material = new Material { Name = "6061-T6", Notes = "" };

        await service.InsertMaterialAsync(material);
        await service.SetMaterialCategoryAsync(material, category);
        await service.SetMaterialIsFavorite(material, true);

        Assert.Equal(category.Guid, (await service.GetMaterialCategoryAsync(material))?.Guid);
        Assert.True(await service.GetMaterialIsFavorite(material));
        // The search matches on "6061" and also filters to favourites, so exactly one hit shows
        // that both the name and the favourite flag were stored.
        Assert.Equal(material.Guid, Assert.Single(await service.SearchMaterialsAsync("6061", favoritesOnly: true)).Entity.Guid);
    }

    [AvaloniaFact]
    public async Task Material_added_through_the_filter_is_listed_once()
    {
        using var db = new DataFixture();
        var (categories, service) = Services(db);
        // The edit-dialog factory throws, so any attempt by this test to open the category editor
        // fails it at once.
        var filter = new MaterialSelectionFilterVm(service, new Factory<CategorySelectionVm>(() => new CategorySelectionVm(
            categories, new OperatorDialogService(), new Factory<CategoryEditDialogVm>(() => throw new NotSupportedException()))));
        // The view is bound and then activated, in the same order the view lifecycle uses, before
        // any material exists.
        filter.BindView();
        await filter.OnActivatedAsync();
        var category = (await categories.GetCategoryByPathAsync("Material/Steel"))!;
        var material = new Material { Name = "6061-T6", Notes = "" };
        await service.InsertMaterialAsync(material);
        await service.SetMaterialCategoryAsync(material, category);

        // As MaterialManagementVm does after saving a new material: its category's refilter runs beside the add.
        filter.AddAndSelectMaterial(material, category, isFavorite: false);
        // Awaits the refilter that the add started; a null ExecutionTask means no refilter ran,
        // and the grid is checked straight away.
        await (filter.CategoryChangedCommand.ExecutionTask ?? Task.CompletedTask);

        // Assert.Single fails if both the add and the refilter put the material into the grid.
        Assert.Equal(material.Guid, Assert.Single(filter.MaterialGridSource.Items).Material.Guid);
    }

    [AvaloniaFact]
    public async Task Category_saved_unchanged_then_renamed_moves_only_its_own_path_prefix()
    {
        using var db = new DataFixture();
        var (categories, _) = Services(db);
        var dialogs = new OperatorDialogService();
        // The inner selection VM gets a null factory because this test never edits from inside the
        // edit dialog.
        var selection = new CategorySelectionVm(categories, dialogs, new Factory<CategoryEditDialogVm>(() =>
            new CategoryEditDialogVm(new Factory<CategorySelectionVm>(() => new CategorySelectionVm(categories, dialogs, null!)))))
        { RootCategory = "Material" };
        // Deeper paths repeat the segments "Material" and "Al", so a plain text replacement of
        // "Material/Al" would also rewrite them.
        foreach (var path in new[] { "Material/Al", "Material/Al/Material", "Material/Al/Material/Al" })
            await categories.InsertCategoryAsync(new Category { Path = path });
        await selection.PopulateCategoryListAsync();
        selection.SelectCategory(await categories.GetCategoryByPathAsync("Material/Al"));
        var shown = 0;

        // Okay with nothing changed closes the dialog: the category at its own path is no collision.
        dialogs.Fill = _ => { Assert.Equal(1, ++shown); return Task.CompletedTask; };
        await selection.EditCategoryCommand.ExecuteAsync(null);
        shown = 0;
        // Renaming to "Alu" should move the whole subtree to the new prefix.
        dialogs.Fill = vm => { Assert.Equal(1, ++shown); ((CategoryEditDialogVm)vm).NameVm.Value = "Alu"; return Task.CompletedTask; };
        await selection.EditCategoryCommand.ExecuteAsync(null);

        // Only the leading segment changes: "Material/Al/Material/Al" becomes
        // "Material/Alu/Material/Al", not "Material/Alu/Material/Alu". The paths are sorted so the
        // comparison does not depend on the order the service returns them.
        Assert.Equal(["Material/Alu", "Material/Alu/Material", "Material/Alu/Material/Al"],
            (await categories.GetCategoryAndChildrenAsync("Material/Alu")).Select(c => c.Path).Order());
    }
}
