/*
 * Creates the tables for the cylinder gain maps and the die-set pressure screw positions in one
 * forward-only FluentMigrator step. The injected entity builder factory is passed to each table
 * creation.
 */
using Solsarel.Data.Extensions;
using Solsarel.Data.Mapping.Builder;
using Solsarel.Data.Migration;
using Solsarel.M50.Desktop.Bender;
using Solsarel.M50.Desktop.Machine;
using FluentMigrator;

namespace Solsarel.M50.Desktop.Installation;

[DbSchemaMigration("2025/07/15 10:00:00", "Solsarel.M50 Schema", MigrationProcessType.Up)]
public class SchemaMigration : ForwardOnlyMigration
{
    private readonly IEntityBuilderFactory _entityBuilderFactory;

    public SchemaMigration(IEntityBuilderFactory entityBuilderFactory)
    {
	    _entityBuilderFactory = entityBuilderFactory;
    }
    
    /// <summary>
    /// Both tables are created in this single up step, and there is no matching down step to remove
    /// them.
    /// </summary>
    public override void Up()
    {
        // Settings
        Create.TableFor<SingleAxisCylinderGainMap>(_entityBuilderFactory);
        Create.TableFor<DieSetPressureScrewPosition>(_entityBuilderFactory);
    }
}
