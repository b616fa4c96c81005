using System.Data;
using Solsarel.Core;
using Solsarel.Data.Mapping.Builder;
using static Solsarel.Data.Extensions.FluentMigratorExtensions;

namespace Solsarel.Domain.Common;

/// <summary>Represents a one<->many mapping between Category and MaterialProfileEntity.
/// Also includes the equivalent "guid" properties.  When materials are loaded/constructed
/// either from saved settings, or imported from another DB, no immediate reference is available to the category
/// entity, so the guid is used to store an "unhydrated" category link.  If both the category and material are loaded
/// from the same source, the guid can be fixed to point to the object in memory, at which point the integer ID can
/// also be fixed from that
/// </summary>
public class MaterialProfileCategory : Entity
{
    /// <summary>
    /// CategoryGuid can still link the row to its category when CategoryId has not been set yet.
    /// </summary>
    public int CategoryId { get; set; }
    public Guid CategoryGuid { get; set; }
    public int MaterialProfileId { get; set; }
    public Guid MaterialProfileGuid { get; set; }
}

/// <summary>
/// Entity builder for one<->many between category and material profile
/// </summary>
public class MaterialProfileCategoryBuilder : EntityBuilder<MaterialProfileCategory>
{
    public override void MapEntity(FluentMigrator.Builders.Create.Table.CreateTableExpressionBuilder builder)
    {
        // Both foreign keys cascade, so deleting the category or the profile also removes this
        // link row. The Guid fields get no columns in this builder.
        builder.WithColumn(nameof(MaterialProfileCategory.CategoryId)).AsInt32().ForeignKey<Category>(null, null, Rule.Cascade)
               .WithColumn(nameof(MaterialProfileCategory.MaterialProfileId)).AsInt32().ForeignKey<MaterialProfileEntity>(null, null, Rule.Cascade);
    }
}
