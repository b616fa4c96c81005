using Solsarel.Core;
using Solsarel.Data;
using Solsarel.Data.Mapping.Builder;

namespace Solsarel.Domain.Common;

/// <summary>
/// All materials and profiles have categories, which group the materials and profiles.  Categories are expected
/// to form a hierarchical structure
/// </summary>
public class Category : Entity
{
    public required string Path { get; set; }
}

public static class CategoryData
{
    /// <summary>
    /// Name of the root category for material
    /// </summary>
    public const string MaterialRootCategoryPath = "Material";

    /// <summary>
    /// Name of the root category for material profile
    /// </summary>
    public const string MaterialProfileRootCategoryPath = "Profile";

    /// <summary>
    /// Gets the category name, which is the last part of the full path
    /// </summary>
    public static string GetCategoryName(this Category category)
    {
        // A trailing slash is trimmed first so "Material/Steel/" still yields "Steel" rather than
        // an empty name. A path with no slash, such as the root "Material", returns the whole
        // path.
        return category.Path.TrimEnd('/').Split('/').Last();
    }

    /// <summary>
    /// Gets a value indicating whether two categories are equal, in terms of the data contained therein, not the actual
    /// object references
    /// </summary>
    public static bool ValuesEqual(this Category thisOne, Category other)
    {
        // Id, Guid and LastModified all take part, so two categories with the same path but saved
        // at different times are not equal.
        return thisOne.Id == other.Id
               && thisOne.Guid == other.Guid
               && thisOne.LastModified == other.LastModified
               && string.Equals(thisOne.Path, other.Path, StringComparison.Ordinal);
    }

    /// <summary>
    /// Gets a deep copy of the category
    /// </summary>
    public static Category GetDeepCopy(this Category mat)
    {
        // Strings are immutable, so copying the Path reference is enough for a full copy.
        return new Category
        {
            Id = mat.Id,
            Guid = mat.Guid,
            LastModified = mat.LastModified,
            Path = mat.Path
        };
    }

    /// <summary>
    /// Default set of Material categories
    /// </summary>
    public static Category[] DefaultMaterialCategories =
    [
        new Category
        {
            // Each path starts with the root path and uses "/" as the separator, so
            // GetCategoryName and the hierarchy both depend on that form. The default entries have
            // no Id or Guid set here.
            Path = MaterialRootCategoryPath
        },

        new Category
        {
            Path = "Material/Steel"
        },

        new Category
        {
            Path = "Material/Steel/Mild Steel"
        },

        new Category
        {
            Path = "Material/Aluminum"
        },

        new Category
        {
            Path = "Material/Stainless Steel"
        },

        new Category
        {
            Path = "Material/Stainless Steel/304"
        },

        new Category
        {
            Path = "Material/Stainless Steel/316"
        }
    ];

    /// <summary>
    /// Default set of Material Profile categories
    /// </summary>
    public static Category[] DefaultMaterialProfileCategories =
    [
        new Category
        {
            // Profile categories sit under their own root, separate from material categories,
            // although both kinds share the one Category type.
            Path = MaterialProfileRootCategoryPath
        },

        new Category
        {
            Path = "Profile/Pipe"
        },

        new Category
        {
            Path = "Profile/Round"
        },

        new Category
        {
            Path = "Profile/Square"
        }
    ];
}

/// <summary>
/// Entity builder for categories
/// </summary>
public class CategoryBuilder : EntityBuilder<Category>
{
    public override void MapEntity(FluentMigrator.Builders.Create.Table.CreateTableExpressionBuilder builder)
    {
        // Path has no length limit and may not be null, matching the required property.
        builder.WithColumn(nameof(Category.Path)).AsString(int.MaxValue).NotNullable();
    }
}
