using FluentMigrator.Runner.Initialization;
using Solsarel.Core.Configuration;
using Solsarel.Core.Serialize;

namespace Solsarel.Data.Configuration;

/// <summary>
/// Database settings section: the connection string (stored tokenized, detokenized at start-up),
/// the provider type and an optional collation.
/// </summary>
[JsonBaseType(typeof(IApplicationConfig), nameof(DbConfig))]
public class DbConfig : IApplicationConfig, IConnectionStringAccessor
{
    public string ConnectionString { get; set; } = string.Empty;

    public DataProviderType DataProviderType { get; set; }

    public string? Collation { get; set; }

    public int GetOrder() => 200;
}
