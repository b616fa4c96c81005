/*
 * Applies the runner's discovered migrations that come from the given assemblies, in ascending
 * version key order. Versions the version table already lists are skipped, and each newly applied
 * migration is recorded with its description or, lacking one, its class name.
 */
using System.Reflection;
using FluentMigrator.Runner;

namespace Solsarel.Data.Migration;

/// <summary>
/// Runs the migrations the FluentMigrator runner found and records each one in the version table.
/// </summary>
public class FluentMigratorMigrationManager(IMigrationRunner migrationRunner, Lazy<IVersionLoader> versionLoader) : IMigrationManager
{
    public void ApplyUpMigrations(IEnumerable<Assembly> assemblies)
    {
        // Duplicate assemblies in the input collapse here, and each migration's assembly check
        // becomes a set lookup.
        var assemblySet = assemblies.ToHashSet();
        var migrations = migrationRunner.MigrationLoader.LoadMigrations()
                                        .Where(m => assemblySet.Contains(m.Value.Migration.GetType().Assembly))
                                        .OrderBy(m => m.Key)
                                        .Select(m => m.Value);

        foreach (var migrationInfo in migrations)
        {
            if (versionLoader.Value.VersionInfo.HasAppliedMigration(migrationInfo.Version))
                continue;

            migrationRunner.Up(migrationInfo.Migration);
            // Runs only after Up returns, so if Up throws, that version stays unrecorded and the
            // loop stops.
            versionLoader.Value.UpdateVersionInfo(migrationInfo.Version, migrationInfo.Description ?? migrationInfo.Migration.GetType().Name);
        }
    }
}
