using Solsarel.Core;
using Solsarel.Data;
using Solsarel.Data.Mapping.Builder;

namespace Solsarel.Domain.Common;

/// <summary>
/// Represents a "favorite" mapping in place that is an entity type that can then be set as a favorite<br/>
/// For example "MaterialFavorite"
/// </summary>
public class Favorite : Entity
{
    /// <summary>
    /// Holds the Id of the favorited entity. The Guid alongside it is not mapped to a column in
    /// this builder.
    /// </summary>
    public int EntityId { get; set; }
    public Guid EntityGuid { get; set; }
}

/// <summary>
/// Entity builder for Favorites
/// </summary>
public class FavoriteBuilder : EntityBuilder<Favorite>
{
    public override void MapEntity(FluentMigrator.Builders.Create.Table.CreateTableExpressionBuilder builder)
    {
        // Only EntityId gets a column here, and it has no foreign key, so a favorite is not
        // removed when its target row is deleted.
        builder.WithColumn(nameof(Favorite.EntityId)).AsInt32();
    }
}
