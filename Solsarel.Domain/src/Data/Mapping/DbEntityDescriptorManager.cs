using System.Collections.Concurrent;
using FluentMigrator;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Expressions;
using FluentMigrator.Infrastructure;
using Solsarel.Data.Extensions;
using Solsarel.Data.Mapping.Builder;

namespace Solsarel.Data.Mapping;

/// <summary>
/// Caches, per entity type, the table its migration creates: the columns come from running the
/// same mapping as <see cref="FluentMigratorExtensions.TableFor{TEntity}"/> into a throwaway
/// expression.
/// </summary>
public class DbEntityDescriptorManager
{
    private readonly ConcurrentDictionary<Type, CreateTableExpression?> _descriptors = new();

    /// <summary>
    /// The table of the entity type, or null when no entity builder describes it.
    /// </summary>
    public CreateTableExpression? GetDescriptor(Type entityType, IEntityBuilderFactory entityBuilderFactory)
    {
        return _descriptors.GetOrAdd(entityType, type =>
        {
            var entityBuilder = entityBuilderFactory.GetEntityBuilder(type);
            if (entityBuilder is null)
                return null;

            var expression = new CreateTableExpression { TableName = type.Name };
            FluentMigratorExtensions.MapTable(new CreateTableExpressionBuilder(expression, new ThrowawayMigrationContext()), type, entityBuilder);
            return expression;
        });
    }

    /// <summary>
    /// Collects the side expressions (indexes, keys) of a table that is only read, never run.
    /// </summary>
    private sealed class ThrowawayMigrationContext : IMigrationContext
    {
        public ICollection<IMigrationExpression> Expressions { get; set; } = new List<IMigrationExpression>();
        public IQuerySchema QuerySchema => null!;
        public IServiceProvider ServiceProvider => null!;
        public string Connection { get; set; } = string.Empty;
    }
}
