/*
 * Plain holder of the active provider and database settings, with no checks.
 */
using Solsarel.Data.Configuration;

namespace Solsarel.Data;

/// <inheritdoc />
public class DbDataProviderManager : IDbDataProviderManager
{
    public IDbDataProvider? ActiveDbDataProvider { get; set; }

    public DbConfig? DbSettings { get; set; }
}
