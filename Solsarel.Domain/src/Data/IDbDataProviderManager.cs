using Solsarel.Data.Configuration;

namespace Solsarel.Data;

/// <summary>
/// Holds the database settings and the provider built from them.
/// </summary>
public interface IDbDataProviderManager
{
    IDbDataProvider? ActiveDbDataProvider { get; set; }

    DbConfig? DbSettings { get; set; }
}
