/*
 * Holds the calibrated pressure screw setting of one die set as a stored entity and maps its
 * table. GetDeepCopy and ValuesEqual work as a pair: a copy keeps every field, identity included,
 * so it compares equal to its source until either side changes.
 */
using System.Data;
using FluentMigrator.Builders.Create.Table;
using Solsarel.Core;
using Solsarel.Core.Extensions;
using Solsarel.Data.Mapping.Builder;
using Solsarel.Domain.Bender;
using static Solsarel.Data.Extensions.FluentMigratorExtensions;

namespace Solsarel.M50.Desktop.Bender;

/// <summary>
/// The calibrated pressure screw setting of one die set: the screw position and the nut height.
/// </summary>
public class DieSetPressureScrewPosition : Entity
{
    public int DieSetId { get; set; }
    public Guid DieSetGuid { get; set; }
    public double Screw { get; set; }
    public int Nut { get; set; }

    public DieSetPressureScrewPosition GetDeepCopy()
    {
        return new DieSetPressureScrewPosition
        {
            Id = Id,
            Guid = Guid,
            LastModified = LastModified,
            DieSetId = DieSetId,
            DieSetGuid = DieSetGuid,
            Screw = Screw,
            Nut = Nut
        };
    }

    /// <summary>
    /// Needs a non-null other. Identity and LastModified count too, so the same Screw and Nut with
    /// a different timestamp still compare unequal; Screw goes through FuzzyEquals while the
    /// integers compare exactly.
    /// </summary>
    public bool ValuesEqual(DieSetPressureScrewPosition other)
    {
        return Id == other.Id
               && Guid == other.Guid
               && LastModified == other.LastModified
               && DieSetId == other.DieSetId
               && DieSetGuid == other.DieSetGuid
               && Screw.FuzzyEquals(other.Screw)
               && Nut == other.Nut;
    }
}

/// <summary>
/// Entity builder for die set pressure screw positions; deleting the die set deletes its position.
/// </summary>
public class DieSetPressureScrewPositionBuilder : EntityBuilder<DieSetPressureScrewPosition>
{
    public override void MapEntity(CreateTableExpressionBuilder builder)
    {
        // The table gets DieSetId with Rule.Cascade on its foreign key to DieSet, then Screw and
        // Nut as non-nullable columns.
        builder.WithColumn(nameof(DieSetPressureScrewPosition.DieSetId)).AsInt32().ForeignKey<DieSet>(null, null, Rule.Cascade)
               .WithColumn(nameof(DieSetPressureScrewPosition.Screw)).AsDouble().NotNullable()
               .WithColumn(nameof(DieSetPressureScrewPosition.Nut)).AsInt32().NotNullable();
    }
}
