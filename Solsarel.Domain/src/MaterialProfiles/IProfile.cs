/*
 * A material profile that exposes a type code and a settable length unit abbreviation, and renders
 * itself as an encoded string or as outside and full dimension descriptions.
 */
namespace Solsarel.Domain.MaterialProfiles
{
    public interface IProfile
    {
        string ProfileTypeCode { get; }
        string ProfileLengthUnitAbbreviation { get; set; }

        string GetEncodedProfile();
        string GetOutsideDimensionDescription();
        string GetFullDimensionDescription();
    }
}
