using System.Data;
using Solsarel.Core;
using Solsarel.Core.Extensions;
using Solsarel.Data;
using Solsarel.Data.Mapping.Builder;
using Solsarel.Domain.Common;
using static Solsarel.Data.Extensions.FluentMigratorExtensions;

namespace Solsarel.Domain.Bender;

/// <summary>Entity that can be used to define the "default insert material" to be used for a give material.
/// This is designed for "assumed-to-exist" materials in the base database and doesn't fully support
/// materials that were added locally
/// </summary>
public class DefaultInsertMaterialMap : Entity
{
    /// <summary>
    /// Local material ID
    /// </summary>
    public int InsertMaterialId { get; set; }

    /// <summary>
    /// Local material Guid
    /// </summary>
    public Guid InsertMaterialGuid { get; set; }

    /// <summary>
    /// ID of whatever material TO MATCH
    /// </summary>
    public int MaterialId { get; set; }

    /// <summary>
    /// GUID of whatever material TO MATCH
    /// </summary>
    public Guid MaterialGuid { get; set; }
}

/// <summary>
/// Entity builder specific to <see cref="DefaultInsertMaterialMap"/>
/// </summary>
public class DefaultInsertMaterialMapBuilder : EntityBuilder<DefaultInsertMaterialMap>
{
    /// <summary>
    /// Both columns point at the Material table. Deleting the matched material, or the insert
    /// material, cascades and deletes this mapping.
    /// </summary>
    public override void MapEntity(FluentMigrator.Builders.Create.Table.CreateTableExpressionBuilder builder)
    {
        builder.WithColumn(nameof(DefaultInsertMaterialMap.InsertMaterialId)).AsInt32().ForeignKey<Material>(null, null, Rule.Cascade)
               .WithColumn(nameof(DefaultInsertMaterialMap.MaterialId)).AsInt32().ForeignKey<Material>(null, null, Rule.Cascade);
    }
}

/// <summary>
/// Describes a set of dies that are designed to bend a specific profile to a specific center line radius.  Not
/// material-dependent
/// </summary>
public class DieSet : Entity
{
    /// <summary>
    /// This is computed and has no column, for example "Test Die 1 (3.0OD 4.5CLR 90DEG)".
    /// </summary>
    public string FullDescription => $"{Description} ({DimensionDescription})";

    /// <summary>
    /// Manufacturer part number, just used for export and informational display
    /// </summary>
    public required string PartNumber { get; set; }

    /// <summary>
    /// Description, shown in UI
    /// </summary>
    public required string Description { get; set; }

    /// <summary>
    /// Secondary, typically us-customary OD and wall thickness, used when choosing profile
    /// </summary>
    public required string DimensionDescription { get; set; }

    /// <summary>
    /// The shape of the profile, like "R2.5OD1.25W"
    /// </summary>
    public required string EncodedProfile { get; set; }

    /// <summary>
    /// Typically "cm" or "in" - there's no support for mixing these things right now
    /// </summary>
    public required string LengthUnitAbbreviation { get; set; }

    /// <summary>
    /// Dimension of the dies themselves
    /// </summary>
    public double CenterlineRadius { get; set; }

    /// <summary>
    /// Nominal angle that these dies are good for.  Typically 90, but could be some other value if needed
    /// </summary>
    public double Angle { get; set; }
}

/// <summary>
/// Convenience methods for dies and such
/// </summary>
public static class DieSetData
{
    /// <summary>
    /// Gets a value indicating whether two die sets are equal, in terms of the data contained therein, not the actual
    /// object references
    /// </summary>
    public static bool ValuesEqual(this DieSet dieSet, DieSet other)
    {
        // EncodedProfile and LengthUnitAbbreviation ignore case, so "in" equals "IN". The doubles
        // use FuzzyEquals, so small rounding differences after a database round trip still count
        // as equal.
        return dieSet.Id == other.Id
               && dieSet.Guid == other.Guid
               && dieSet.LastModified == other.LastModified
               && string.Equals(dieSet.PartNumber, other.PartNumber, StringComparison.Ordinal)
               && string.Equals(dieSet.Description, other.Description, StringComparison.Ordinal)
               && string.Equals(dieSet.DimensionDescription, other.DimensionDescription, StringComparison.Ordinal)
               && string.Equals(dieSet.EncodedProfile, other.EncodedProfile, StringComparison.OrdinalIgnoreCase)
               && string.Equals(dieSet.LengthUnitAbbreviation, other.LengthUnitAbbreviation, StringComparison.OrdinalIgnoreCase)
               && dieSet.CenterlineRadius.FuzzyEquals(other.CenterlineRadius)
               && dieSet.Angle.FuzzyEquals(other.Angle);
    }

    /// <summary>
    /// Gets a deep copy of the die set
    /// </summary>
    public static DieSet GetDeepCopy(this DieSet dieSet)
    {
        // Every member is a value type or an immutable string, so the copy shares no mutable state
        // with the source.
        return new DieSet
        {
            Id = dieSet.Id,
            Guid = dieSet.Guid,
            LastModified = dieSet.LastModified,
            PartNumber = dieSet.PartNumber,
            Description = dieSet.Description,
            DimensionDescription = dieSet.DimensionDescription,
            EncodedProfile = dieSet.EncodedProfile,
            LengthUnitAbbreviation = dieSet.LengthUnitAbbreviation,
            CenterlineRadius = dieSet.CenterlineRadius,
            Angle = dieSet.Angle
        };
    }

    /// <summary>
    /// Sample/test data
    /// </summary>
    public static readonly DieSet[] SampleData =
    [
        new DieSet { LengthUnitAbbreviation = "in", CenterlineRadius = 4.5, Description = "Test Die 1", DimensionDescription = "3.0OD 4.5CLR 90DEG", PartNumber = "123456789", EncodedProfile = "R3O0.08W" , Angle = 90.0 },
        new DieSet { LengthUnitAbbreviation = "in", CenterlineRadius = 6.5, Description = "Test Die 2", DimensionDescription = "6.0OD 6.5CLR 180DEG", PartNumber = "123-ABC123", EncodedProfile = "R6O0.12W", Angle = 180.0 },
        new DieSet { LengthUnitAbbreviation = "in", CenterlineRadius = 1.5, Description = "Test Die 3", DimensionDescription = "3.0SQ 1.5CLR 180DEG", PartNumber = "333-ABC123", EncodedProfile = "M3O0.12W", Angle = 180.0 },
        new DieSet { LengthUnitAbbreviation = "in", CenterlineRadius = 7.5, Description = "Test Die 4", DimensionDescription = "4.0OD 7.5CLR 90DEG", PartNumber = "4444-ABC123", EncodedProfile = "M4O0.12W", Angle = 90.0 },
    ];
}

/// <summary>
/// Entity builder for die sets
/// </summary>
public class DieSetBuilder : EntityBuilder<DieSet>
{
    /// <summary>
    /// Angle gets no column here, so it is not stored with the other die set fields.
    /// </summary>
    public override void MapEntity(FluentMigrator.Builders.Create.Table.CreateTableExpressionBuilder builder)
    {
        // LengthUnitAbbreviation is capped at 2 characters, which fits "in" or "cm" but nothing
        // longer.
        builder.WithColumn(nameof(DieSet.PartNumber)).AsString(64).NotNullable()
               .WithColumn(nameof(DieSet.Description)).AsString(128).NotNullable()
               .WithColumn(nameof(DieSet.DimensionDescription)).AsString(64).NotNullable()
               .WithColumn(nameof(DieSet.EncodedProfile)).AsString(64).NotNullable()
               .WithColumn(nameof(DieSet.LengthUnitAbbreviation)).AsString(2).NotNullable()
               .WithColumn(nameof(DieSet.CenterlineRadius)).AsDouble().NotNullable();
    }
}

/// <summary>
/// Material-specific parameters that can be used for a given die set/material profile combination
/// </summary>
public class DieSetMaterialProfileParameters : Entity
{
    /// <summary>
    /// The ID of the die set that this set of parameters applies to
    /// </summary>
    public int DieSetId { get; set; }

    /// <summary>
    /// The Guid of the die set that this set of parameters applies to
    /// </summary>
    public Guid DieSetGuid { get; set; }

    /// <summary>
    /// The ID of the material that this set of parameters applies to
    /// </summary>
    public int MaterialId { get; set; }

    /// <summary>
    /// The Guid of the material that this set of parameters applies to
    /// </summary>
    public Guid MaterialGuid { get; set; }

    /// <summary>
    /// The ID of the material profile that this set of parameters applies to
    /// </summary>
    public int MaterialProfileId { get; set; }

    /// <summary>
    /// The Guid of the material profile that this set of parameters applies to
    /// </summary>
    public Guid MaterialProfileGuid { get; set; }

    /// <summary>
    /// The ID of the material inserted between the workpiece and the dies to reduce marring
    /// </summary>
    public int InsertMaterialId { get; set; }

    /// <summary>
    /// The GUID of the material inserted between the workpiece and the dies to reduce marring
    /// </summary>
    public Guid InsertMaterialGuid { get; set; }

    /// <summary>
    /// The K-factor of the material - will compensate for snapback
    /// </summary>
    public double BendKFactor { get; set; }

    /// <summary>
    /// Any arc length "inserted" between the material start and the gripper
    /// </summary>
    public double LeadInLength { get; set; }

    /// <summary>
    /// Typically "in" or "cm", as used in the legacy bend wizard
    /// </summary>
    public required string LengthUnitAbbreviation { get; set; }

    /// <summary>
    /// The center line radius that will be achieved by bending the profile between the dies, after accounting for any
    /// spring back
    /// </summary>
    public double FinalCenterlineRadius { get; set; }

    /// <summary>
    /// Usually 90 degrees, but could be different if desired
    /// </summary>
    public double LoadAngleDegrees { get; set; }

    /// <summary>
    /// Some bender types have a mechanical pressure screw - if this bender has one, this holds the correct calibrated
    /// value to use for this set of conditions
    /// </summary>
    public double? PressureScrewPosition { get; set; }

    /// <summary>
    /// Some bender types have a mechanical pressure screw - if this bender has one, this holds the correct calibrated
    /// nut height to use for this set of conditions - Range "1" to "32" inclusive as of Version 2 and earlier
    /// </summary>
    public int? PressureScrewNutPosition { get; set; }

    /// <summary>
    /// Gets whether two objects have identical "values", even if their reference locations are different
    /// </summary>
    public bool ValuesEqual(DieSetMaterialProfileParameters other)
    {
        // Reference fields, both Ids and Guids, must match exactly. The doubles are compared with
        // FuzzyEquals, and the unit ignores case.
        if (Id != other.Id
            || Guid != other.Guid
            || LastModified != other.LastModified
            || DieSetId != other.DieSetId
            || DieSetGuid != other.DieSetGuid
            || MaterialId != other.MaterialId
            || MaterialGuid != other.MaterialGuid
            || MaterialProfileId != other.MaterialProfileId
            || MaterialProfileGuid != other.MaterialProfileGuid
            || InsertMaterialId != other.InsertMaterialId
            || InsertMaterialGuid != other.InsertMaterialGuid
            || !BendKFactor.FuzzyEquals(other.BendKFactor)
            || !LeadInLength.FuzzyEquals(other.LeadInLength)
            || !string.Equals(LengthUnitAbbreviation, other.LengthUnitAbbreviation, StringComparison.OrdinalIgnoreCase)
            || !FinalCenterlineRadius.FuzzyEquals(other.FinalCenterlineRadius)
            || !LoadAngleDegrees.FuzzyEquals(other.LoadAngleDegrees))
        {
            return false;
        }

        // A null PressureScrewPosition only equals another null, and it never equals any set
        // value.
        if (PressureScrewPosition != null && other.PressureScrewPosition == null)
        {
            return false;
        }

        if (PressureScrewPosition == null && other.PressureScrewPosition != null)
        {
            return false;
        }

        // This point is reached only when both values are set or both are null, and here the check
        // runs only when both are set.
        if (PressureScrewPosition != null 
            && other.PressureScrewPosition != null 
            && !PressureScrewPosition.Value.FuzzyEquals(other.PressureScrewPosition.Value))
        {
            return false;
        }

        // The same null rule applies to the nut position as to the screw position.
        if (PressureScrewNutPosition != null && other.PressureScrewNutPosition == null)
        {
            return false;
        }

        if (PressureScrewNutPosition == null && other.PressureScrewNutPosition != null)
        {
            return false;
        }

        // Both values are set at this point, so the HasValue check always holds and only the
        // integer comparison decides the result.
        if (PressureScrewNutPosition != null && other.PressureScrewNutPosition != null)
        {
            return PressureScrewNutPosition.GetValueOrDefault() == other.PressureScrewNutPosition.GetValueOrDefault()
                   && PressureScrewNutPosition.HasValue == other.PressureScrewNutPosition.HasValue;
        }

        // This is reached when both nut positions are null.
        return true;
    }

    /// <summary>
    /// Gets a deep copy of the die set/material/material profile parameters
    /// </summary>
    public DieSetMaterialProfileParameters GetDeepCopy()
    {
        // Nullable doubles and ints are value types, so assigning them copies the values
        // themselves.
        return new DieSetMaterialProfileParameters
        {
            Id = Id,
            Guid = Guid,
            LastModified = LastModified,
            DieSetId = DieSetId,
            DieSetGuid = DieSetGuid,
            MaterialId = MaterialId,
            MaterialGuid = MaterialGuid,
            MaterialProfileId = MaterialProfileId,
            MaterialProfileGuid = MaterialProfileGuid,
            InsertMaterialId = InsertMaterialId,
            InsertMaterialGuid = InsertMaterialGuid,
            BendKFactor = BendKFactor,
            LeadInLength = LeadInLength,
            LengthUnitAbbreviation = LengthUnitAbbreviation,
            FinalCenterlineRadius = FinalCenterlineRadius,
            LoadAngleDegrees = LoadAngleDegrees,
            PressureScrewPosition = PressureScrewPosition,
            PressureScrewNutPosition = PressureScrewNutPosition
        };
    }
}

/// <summary>
/// Entity builder for combination of die set, material, and material profile
/// </summary>
public class DieSetMaterialProfileParametersBuilder : EntityBuilder<DieSetMaterialProfileParameters>
{
    public override void MapEntity(FluentMigrator.Builders.Create.Table.CreateTableExpressionBuilder builder)
    {
        // Deleting the die set, the material or the profile cascades and removes these parameters.
        // InsertMaterialId has no foreign key, so deleting the insert material leaves the row in
        // place.
        builder.WithColumn(nameof(DieSetMaterialProfileParameters.DieSetId)).AsInt32().ForeignKey<DieSet>(null, null, Rule.Cascade)
               .WithColumn(nameof(DieSetMaterialProfileParameters.MaterialId)).AsInt32().ForeignKey<Material>(null, null, Rule.Cascade)
               .WithColumn(nameof(DieSetMaterialProfileParameters.MaterialProfileId)).AsInt32().ForeignKey<MaterialProfileEntity>(null, null, Rule.Cascade)
               .WithColumn(nameof(DieSetMaterialProfileParameters.InsertMaterialId)).AsInt32()
               .WithColumn(nameof(DieSetMaterialProfileParameters.LengthUnitAbbreviation)).AsString(2).Nullable()
               .WithColumn(nameof(DieSetMaterialProfileParameters.BendKFactor)).AsDouble().NotNullable()
               .WithColumn(nameof(DieSetMaterialProfileParameters.LeadInLength)).AsDouble().NotNullable()
               .WithColumn(nameof(DieSetMaterialProfileParameters.FinalCenterlineRadius)).AsDouble().NotNullable()
               .WithColumn(nameof(DieSetMaterialProfileParameters.LoadAngleDegrees)).AsDouble().NotNullable()

               // "pressure screw" is a thing on earlier version benders, used to take up the slack for variations in spring back
               // Position is the absolute position of the screw on a scale from 0-10
               // PressureScrewNutPosition is a range of 1-32
               .WithColumn(nameof(DieSetMaterialProfileParameters.PressureScrewPosition)).AsDouble()
               .Nullable()

               .WithColumn(nameof(DieSetMaterialProfileParameters.PressureScrewNutPosition)).AsInt32()
               .Nullable();
    }
}
