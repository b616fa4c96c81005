/*
 * Picks FluentMigrator's SQL generator at each read of Generator from the current DbSettings,
 * resolving it from the service provider, so settings must be in place before migrations run.
 */
using FluentMigrator;
using FluentMigrator.Runner.Generators;
using FluentMigrator.Runner.Generators.SQLite;
using Microsoft.Extensions.DependencyInjection;
using Solsarel.Data.Configuration;

namespace Solsarel.Data.Migration;

/// <summary>
/// The SQL generator of the configured database type.
/// </summary>
public class DbGeneratorAccessor(IServiceProvider serviceProvider, IDbDataProviderManager dbDataProviderManager) : IGeneratorAccessor
{
    /// <summary>
    /// Null DbSettings makes the switch value null, which falls to the throwing arm like Unknown.
    /// </summary>
    public IMigrationGenerator Generator => dbDataProviderManager.DbSettings?.DataProviderType switch
    {
        DataProviderType.SqLite => serviceProvider.GetRequiredService<SQLiteGenerator>(),
        _ => throw new InvalidOperationException("No migration generator for the configured data provider type.")
    };
}
