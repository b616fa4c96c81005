using System.Reflection;

namespace Solsarel.Data.Migration;

/// <summary>
/// Applies schema migrations to the configured database.
/// </summary>
public interface IMigrationManager
{
    /// <summary>
    /// Applies, in version order, the migrations of the given assemblies that have not been
    /// applied yet.
    /// </summary>
    void ApplyUpMigrations(IEnumerable<Assembly> assemblies);
}
