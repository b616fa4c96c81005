/*
 * Supplies LinqToDB's mapping from the migration tables: each type's CreateTableExpression is
 * fetched from DbEntityDescriptorManager's cache and turned into a table attribute that requires
 * explicit columns, plus column attributes only for members whose names match a created column.
 * Types without an entity builder get no attributes.
 */
using System.Reflection;
using LinqToDB.Mapping;
using LinqToDB.Metadata;
using Solsarel.Data.Mapping.Builder;

namespace Solsarel.Data.Mapping;

/// <summary>
/// LinqToDB metadata from the migrations: an entity's table is its type name and its columns are
/// exactly those its migration creates, so computed properties are not columns.
/// </summary>
public class FluentMigratorMetadataReader(IEntityBuilderFactory entityBuilderFactory, DbEntityDescriptorManager dbEntityDescriptorManager) : IMetadataReader
{
    /// <summary>
    /// Unique per reader instance, so two readers never report the same ID.
    /// </summary>
    private readonly string _objectId = $".{nameof(FluentMigratorMetadataReader)}.{Guid.NewGuid():N}.";

    public MappingAttribute[] GetAttributes(Type type)
    {
        var descriptor = dbEntityDescriptorManager.GetDescriptor(type, entityBuilderFactory);
        if (descriptor is null)
            return [];

        return [new TableAttribute(descriptor.TableName) { IsColumnAttributeRequired = true }];
    }

    public MappingAttribute[] GetAttributes(Type type, MemberInfo memberInfo)
    {
        var descriptor = dbEntityDescriptorManager.GetDescriptor(type, entityBuilderFactory);
        // Names match by ordinal, case-sensitive comparison.
        var column = descriptor?.Columns.FirstOrDefault(c => string.Equals(c.Name, memberInfo.Name, StringComparison.Ordinal));
        if (column is null)
            return [];

        var attribute = new ColumnAttribute(column.Name)
        {
            IsPrimaryKey = column.IsPrimaryKey,
            IsIdentity = column.IsIdentity,
            CanBeNull = column.IsNullable == true,
        };
        // int.MaxValue is the size strings get when mapped by type, so those stay unbounded; a
        // size of 200 gives Length 200.
        if (column.Size is { } size && size != int.MaxValue)
            attribute.Length = size;

        return [attribute];
    }

    public MemberInfo[] GetDynamicColumns(Type type) => [];

    public string GetObjectID() => _objectId;
}
