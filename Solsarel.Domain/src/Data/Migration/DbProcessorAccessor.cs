/*
 * Picks FluentMigrator's migration processor at each read of Processor from the current
 * DbSettings, resolving it from the service provider, so settings must be in place before
 * migrations run.
 */
using FluentMigrator;
using FluentMigrator.Runner.Processors;
using FluentMigrator.Runner.Processors.SQLite;
using Microsoft.Extensions.DependencyInjection;
using Solsarel.Data.Configuration;

namespace Solsarel.Data.Migration;

/// <summary>
/// The migration processor of the configured database type.
/// </summary>
public class DbProcessorAccessor(IServiceProvider serviceProvider, IDbDataProviderManager dbDataProviderManager) : IProcessorAccessor
{
    /// <summary>
    /// Null DbSettings makes the switch value null, which falls to the throwing arm like Unknown.
    /// </summary>
    public IMigrationProcessor Processor => dbDataProviderManager.DbSettings?.DataProviderType switch
    {
        DataProviderType.SqLite => serviceProvider.GetRequiredService<SQLiteProcessor>(),
        _ => throw new InvalidOperationException("No migration processor for the configured data provider type.")
    };
}
