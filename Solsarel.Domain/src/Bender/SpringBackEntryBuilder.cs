/*
 * Declares the table columns for SpringBackEntry: an Int32 foreign key to
 * DieSetMaterialProfileParameters with Rule.Cascade passed in, and two non-nullable double columns
 * for the bend angle and spring angle.
 */
using Solsarel.Data.Mapping.Builder;
using Solsarel.Data.Extensions;
using System.Data;
using FluentMigrator.Builders.Create.Table;

namespace Solsarel.Domain.Bender
{

    public class SpringBackEntryBuilder : EntityBuilder<SpringBackEntry>
    {

        public override void MapEntity(CreateTableExpressionBuilder builder)
        {

            builder.WithColumn(nameof(SpringBackEntry.DieSetMaterialProfileParametersId)).AsInt32().ForeignKey<DieSetMaterialProfileParameters>(null, null, Rule.Cascade)
                .WithColumn(nameof(SpringBackEntry.BendAngle)).AsDouble().NotNullable()
                .WithColumn(nameof(SpringBackEntry.SpringAngle)).AsDouble().NotNullable();

        }

    } //class

}
