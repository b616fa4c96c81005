using FluentMigrator.Builders.Create.Table;
using Solsarel.Core;

namespace Solsarel.Data.Mapping.Builder;

/// <summary>
/// Describes the table of one entity type: its columns beyond those mapped by type (see
/// <see cref="Extensions.FluentMigratorExtensions.TableFor{TEntity}"/>).
/// </summary>
public interface IEntityBuilder
{
    void MapEntity(CreateTableExpressionBuilder builder);
}

/// <inheritdoc />
public abstract class EntityBuilder<TEntity> : IEntityBuilder where TEntity : Entity
{
    public abstract void MapEntity(CreateTableExpressionBuilder builder);
}
