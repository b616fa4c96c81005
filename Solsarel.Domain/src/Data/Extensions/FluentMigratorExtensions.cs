using System.Data;
using System.Reflection;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using Solsarel.Core;
using Solsarel.Data.Mapping.Builder;

namespace Solsarel.Data.Extensions;

/// <summary>
/// Builds entity tables in migrations from their entity builders.
/// </summary>
public static class FluentMigratorExtensions
{
    /// <summary>
    /// Column type of each property type that is mapped without a builder naming it.
    /// </summary>
    private static readonly Dictionary<Type, Action<ICreateTableColumnAsTypeSyntax>> TypeMap = new()
    {
        [typeof(int)] = c => c.AsInt32(),
        [typeof(uint)] = c => c.AsInt32(),
        [typeof(long)] = c => c.AsInt64(),
        [typeof(short)] = c => c.AsInt16(),
        [typeof(byte)] = c => c.AsByte(),
        [typeof(bool)] = c => c.AsBoolean(),
        [typeof(double)] = c => c.AsDouble(),
        [typeof(float)] = c => c.AsFloat(),
        [typeof(decimal)] = c => c.AsDecimal(),
        [typeof(DateTime)] = c => c.AsDateTime(),
        [typeof(Guid)] = c => c.AsGuid(),
        [typeof(string)] = c => c.AsString(int.MaxValue),
    };

    /// <summary>
    /// Creates the table named after the entity type: the columns of its entity builder, an
    /// identity primary key Id, and a column for each other writable public property.
    /// </summary>
    public static void TableFor<TEntity>(this ICreateExpressionRoot expressionRoot, IEntityBuilderFactory entityBuilderFactory) where TEntity : Entity
    {
        var type = typeof(TEntity);
        var entityBuilder = entityBuilderFactory.GetEntityBuilder(type)
                            ?? throw new InvalidOperationException($"No entity builder is registered for {type.Name}.");
        MapTable((CreateTableExpressionBuilder)expressionRoot.Table(type.Name), type, entityBuilder);
    }

    /// <summary>
    /// Indexed foreign key to the Id of <typeparamref name="TPrimary"/>'s table.
    /// </summary>
    public static ICreateTableColumnOptionOrForeignKeyCascadeOrWithColumnSyntax ForeignKey<TPrimary>(
        this ICreateTableColumnOptionOrWithColumnSyntax column,
        string? primaryTableName = null,
        string? primaryColumnName = null,
        Rule onDelete = Rule.Cascade) where TPrimary : Entity
    {
        return column.Indexed()
                     .ForeignKey(primaryTableName ?? typeof(TPrimary).Name, primaryColumnName ?? nameof(Entity.Id))
                     .OnDelete(onDelete);
    }

    /// <summary>
    /// Runs the entity builder, then adds Id and the by-type columns it did not name.
    /// </summary>
    internal static void MapTable(CreateTableExpressionBuilder builder, Type entityType, IEntityBuilder entityBuilder)
    {
        entityBuilder.MapEntity(builder);

        var columns = builder.Expression.Columns;
        if (!columns.Any(c => c.Name == nameof(Entity.Id)))
        {
            builder.WithColumn(nameof(Entity.Id)).AsInt32().PrimaryKey().Identity();
            var id = columns[^1];
            columns.RemoveAt(columns.Count - 1);
            columns.Insert(0, id);
        }

        var nullability = new NullabilityInfoContext();
        foreach (var property in entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!property.CanRead || property.SetMethod is not { IsPublic: true } || columns.Any(c => c.Name == property.Name))
                continue;

            var underlying = Nullable.GetUnderlyingType(property.PropertyType);
            var propertyType = underlying ?? property.PropertyType;
            if (propertyType.IsEnum)
                propertyType = typeof(int);
            if (!TypeMap.TryGetValue(propertyType, out var asType))
                continue;

            var column = builder.WithColumn(property.Name);
            asType(column);
            var nullable = underlying is not null
                           || (!property.PropertyType.IsValueType && nullability.Create(property).WriteState == NullabilityState.Nullable);
            if (nullable)
                builder.Nullable();
            else
                builder.NotNullable();
        }
    }
}
