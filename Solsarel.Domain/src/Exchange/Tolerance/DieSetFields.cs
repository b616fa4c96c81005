/*
 * Field names used for die-set equivalence. EncodedProfile, PartNumber, Description and
 * DimensionDescription come from nameof and follow renames of their members.
 * LengthUnitAbbreviation, CenterlineRadius and Angle are plain literals, so they will not update
 * if a matching member is renamed.
 */
using Solsarel.Domain.DieSetProfiles;

namespace Solsarel.Domain.Exchange.Tolerance
{
    public static class DieSetFields
    {
        public const string EncodedProfile = nameof(DieSetProfileBase.EncodedProfile);
        public const string LengthUnitAbbreviation = "LengthUnitAbbreviation";
        public const string CenterlineRadius = "CenterlineRadius";
        public const string Angle = "Angle";
        public const string PartNumber = nameof(ImportEntitySnapshot.PartNumber);
        public const string Description = nameof(ImportEntitySnapshot.Description);
        public const string DimensionDescription = nameof(ImportEntitySnapshot.DimensionDescription);
    }
}
