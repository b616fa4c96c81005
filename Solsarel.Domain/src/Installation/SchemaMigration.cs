/*
 * Creates the base database tables for the listed domain entities in a single FluentMigrator
 * migration. The shape of each table comes from the entity builder factory passed to TableFor.
 */
using FluentMigrator;
using Solsarel.Data.Extensions;
using Solsarel.Data.Mapping.Builder;
using Solsarel.Data.Migration;

namespace Solsarel.Domain.Installation;

[DbSchemaMigration("2025/07/15 09:59:00", $"{nameof(Solsarel)}.{nameof(Solsarel.Data)} base schema")]
public class SchemaMigration(IEntityBuilderFactory entityBuilderFactory) : ForwardOnlyMigration
{
    /// <summary>
    /// As a ForwardOnlyMigration it defines only Up. The tables are created in the order listed,
    /// all within this one step.
    /// </summary>
    public override void Up()
    {
        Create.TableFor<Common.Category>(entityBuilderFactory);
        Create.TableFor<Common.Material>(entityBuilderFactory);
        Create.TableFor<Common.MaterialCategory>(entityBuilderFactory);
        Create.TableFor<Common.MaterialProfileEntity>(entityBuilderFactory);
        Create.TableFor<Common.MaterialProfileCategory>(entityBuilderFactory);
        Create.TableFor<Bender.DieSet>(entityBuilderFactory);
        Create.TableFor<Common.Favorite>(entityBuilderFactory);


        Create.TableFor<Bender.DefaultInsertMaterialMap>(entityBuilderFactory);
        Create.TableFor<Bender.DieSetMaterialProfileParameters>(entityBuilderFactory);
        Create.TableFor<Bender.SpringBackEntry>(entityBuilderFactory);
    }
}
