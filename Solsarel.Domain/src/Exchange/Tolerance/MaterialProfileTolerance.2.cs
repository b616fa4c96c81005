/*
 * Field-name constants for material and material-profile snapshots. Every value comes from nameof
 * on an ImportEntitySnapshot member, so a rename there updates these names too.
 */
using Solsarel.Domain.MaterialProfiles;
using Solsarel.Core.Extensions;

namespace Solsarel.Domain.Exchange.Tolerance
{
    public static class MaterialFields
    {
        public const string CategoryPath = nameof(ImportEntitySnapshot.CategoryPath);
        public const string Name = nameof(ImportEntitySnapshot.Name);
        public const string Notes = nameof(ImportEntitySnapshot.Notes);
    }

    /// <summary>
    /// CategoryPath holds the same string as MaterialFields.CategoryPath, because both use nameof
    /// on the same member.
    /// </summary>
    public static class MaterialProfileFields
    {
        public const string CategoryPath = nameof(ImportEntitySnapshot.CategoryPath);
        public const string EncodedProfile = nameof(ImportEntitySnapshot.EncodedProfile);
        public const string Description = nameof(ImportEntitySnapshot.Description);
        public const string DimensionDescription = nameof(ImportEntitySnapshot.DimensionDescription);
    }
}
