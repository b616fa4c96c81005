using FluentMigrator.Runner.Initialization;

namespace Solsarel.Data.Configuration;

/// <summary>
/// Database settings section: the connection string (stored tokenized, detokenized at start-up),
/// the provider type and an optional collation.
/// </summary>
public class DbConfig : IConnectionStringAccessor
{
    public string ConnectionString { get; set; } = string.Empty;

    public DataProviderType DataProviderType { get; set; }

    public string? Collation { get; set; }
}
