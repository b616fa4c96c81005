using Solsarel.Core;
using Solsarel.Data;
using Solsarel.Data.Mapping.Builder;

namespace Solsarel.Domain.Common;

/// <summary>
/// Entity which represents a material, such as mild steel or SST.  Used as an input to die sets and such
/// </summary>
public class Material : Entity
{
    public required string Name { get; set; }
    public required string Notes { get; set; }
}

public static class MaterialData
{
    /// <summary>
    /// Gets a value indicating whether two material are equal, in terms of the data contained therein, not the actual
    /// object references
    /// </summary>
    public static bool ValuesEqual(this Material thisOne, Material other)
    {
        // Name and Notes are compared case-sensitively, so "Steel" and "steel" count as different
        // values.
        return thisOne.Id == other.Id
               && thisOne.Guid == other.Guid
               && thisOne.LastModified == other.LastModified
               && string.Equals(thisOne.Name, other.Name, StringComparison.Ordinal)
               && string.Equals(thisOne.Notes, other.Notes, StringComparison.Ordinal);
    }

    /// <summary>
    /// Gets a deep copy of the material
    /// </summary>
    public static Material GetDeepCopy(this Material mat)
    {
        // Strings are immutable, so copying the references still gives a full, independent copy.
        return new Material
        {
            Id = mat.Id,
            Guid = mat.Guid,
            LastModified = mat.LastModified,
            Name = mat.Name,
            Notes = mat.Notes
        };
    }
}

/// <summary>
/// Entity builder for materials
/// </summary>
public class MaterialBuilder : EntityBuilder<Material>
{
    public override void MapEntity(FluentMigrator.Builders.Create.Table.CreateTableExpressionBuilder builder)
    {
        // The 64 and 256 character limits are enforced by the database, not by the entity itself.
        builder.WithColumn(nameof(Material.Name)).AsString(64).NotNullable()
               .WithColumn(nameof(Material.Notes)).AsString(256).NotNullable();
    }
}
