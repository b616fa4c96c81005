using Solsarel.Core;
using Solsarel.Data;
using Solsarel.Data.Mapping.Builder;

namespace Solsarel.Domain.Common;

/// <summary>
/// Represents a type of profile, such as "1.5" ID x 0.83" wall round steel tube."  Includes an "encoded profile" string,
/// typically in SOLSAREL, like R1.5ID.83W, used when looking up this MaterialProfile at runtime by the web app.
/// </summary>
public class MaterialProfileEntity : Entity
{
    /// <summary>
    /// Actual primary text description, like "1.5 ID .83 Wall Round Tube".  Arbitrary, typically user-modifiable, and
    /// usually referenced when identifying the profile.  Always shown first.  Should be unique in combination with
    /// FullDescription, although the DB is not currently restricting this
    /// </summary>
    public required string Description { get; set; }

    /// <summary>
    /// Secondary, typically us-customary OD and wall thickness, used when choosing profile
    /// </summary>
    public required string DimensionDescription { get; set; }

    /// <summary>
    /// Encoded profile, as needed by the scanner at runtime
    /// </summary>
    public required string EncodedProfile { get; set; }

    /// <summary>
    /// Description and dimension description, shown in the reader
    /// </summary>
    public string FullDescription => $"{Description} ({DimensionDescription})";
}

public static class MaterialProfileData
{
    /// <summary>
    /// Gets a value indicating whether two profiles are equal, in terms of the data contained therein, not the actual
    /// object references
    /// </summary>
    public static bool ValuesEqual(this MaterialProfileEntity thisOne, MaterialProfileEntity other)
    {
        // EncodedProfile is compared ignoring case, so "r1.5id.83w" matches "R1.5ID.83W". Both
        // description fields stay case-sensitive.
        return thisOne.Id == other.Id
               && thisOne.Guid == other.Guid
               && thisOne.LastModified == other.LastModified
               && string.Equals(thisOne.Description, other.Description, StringComparison.Ordinal)
               && string.Equals(thisOne.DimensionDescription, other.DimensionDescription, StringComparison.Ordinal)
               && string.Equals(thisOne.EncodedProfile, other.EncodedProfile, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gets a deep copy of the material profile
    /// </summary>
    public static MaterialProfileEntity GetDeepCopy(this MaterialProfileEntity materialProfile)
    {
        // Every property is either a value type or an immutable string, so this member-by-member
        // copy shares no mutable state with the source.
        return new MaterialProfileEntity
        {
            Id = materialProfile.Id,
            Guid = materialProfile.Guid,
            LastModified = materialProfile.LastModified,
            Description = materialProfile.Description,
            DimensionDescription = materialProfile.DimensionDescription,
            EncodedProfile = materialProfile.EncodedProfile
        };
    }
}

/// <summary>
/// Entity builder for material profiles
/// </summary>
public class MaterialProfileEntityBuilder : EntityBuilder<MaterialProfileEntity>
{
    public override void MapEntity(FluentMigrator.Builders.Create.Table.CreateTableExpressionBuilder builder)
    {
        // Description and DimensionDescription are each capped at 64 characters. FullDescription
        // is computed and gets no column.
        builder.WithColumn(nameof(MaterialProfileEntity.Description)).AsString(64).NotNullable()
               .WithColumn(nameof(MaterialProfileEntity.DimensionDescription)).AsString(64).NotNullable()

               // not unique
               .WithColumn(nameof(MaterialProfileEntity.EncodedProfile)).AsString(128).NotNullable();
    }
}
