/*
 * Describes the table layout for SingleAxisCylinderGainMap. The map name is a string of up to 64
 * characters, and each of the eight tuning values is a required 32-bit integer column. Column
 * names come from the property names through nameof, so renaming a property renames its column.
 */
using FluentMigrator.Builders.Create.Table;
using Solsarel.Data.Mapping.Builder;

namespace Solsarel.M50.Desktop.Machine;

public class SingleAxisCylinderGainMapBuilder : EntityBuilder<SingleAxisCylinderGainMap>
{
	public override void MapEntity(CreateTableExpressionBuilder builder)
	{
		// PwmMinimumDutyCycle and ValveConstantMs are uint on the entity but stored as Int32 here,
		// so values above Int32.MaxValue do not fit.
		builder
			.WithColumn(nameof(SingleAxisCylinderGainMap.MapName)).AsString(64).NotNullable()
			.WithColumn(nameof(SingleAxisCylinderGainMap.Kp)).AsInt32().NotNullable()
			.WithColumn(nameof(SingleAxisCylinderGainMap.Ki)).AsInt32().NotNullable()
			.WithColumn(nameof(SingleAxisCylinderGainMap.Kd)).AsInt32().NotNullable()
			.WithColumn(nameof(SingleAxisCylinderGainMap.IntegralLimit)).AsInt32().NotNullable()
			.WithColumn(nameof(SingleAxisCylinderGainMap.PwmMinimumDutyCycle)).AsInt32().NotNullable()
			.WithColumn(nameof(SingleAxisCylinderGainMap.PwmControlBand)).AsInt32().NotNullable()
			.WithColumn(nameof(SingleAxisCylinderGainMap.TargetTolerance)).AsInt32().NotNullable()
			.WithColumn(nameof(SingleAxisCylinderGainMap.ValveConstantMs)).AsInt32().NotNullable()
			;
	}
}
