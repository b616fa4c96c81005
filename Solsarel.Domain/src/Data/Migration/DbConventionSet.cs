using FluentMigrator.Runner;

namespace Solsarel.Data.Migration;

/// <summary>
/// FluentMigrator's default naming conventions (key, index and constraint names).
/// </summary>
public class DbConventionSet : DefaultConventionSet
{
    public DbConventionSet()
    {
    }
}
