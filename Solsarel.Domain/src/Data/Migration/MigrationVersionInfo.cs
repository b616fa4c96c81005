/*
 * Describes the version table to FluentMigrator: named VersionInfo, with an empty schema name,
 * Version, Description and AppliedOn columns, a UC_Version unique index and no primary key.
 */
using FluentMigrator.Runner.VersionTableInfo;

namespace Solsarel.Data.Migration;

/// <summary>
/// The table that records which migrations have been applied.
/// </summary>
public class MigrationVersionInfo : IVersionTableMetaData
{
    public string SchemaName => string.Empty;
    public string TableName => "VersionInfo";
    public string ColumnName => "Version";
    public string DescriptionColumnName => "Description";
    public string UniqueIndexName => "UC_Version";
    public string AppliedOnColumnName => "AppliedOn";
    public bool OwnsSchema => true;
    public bool CreateWithPrimaryKey => false;
}
