/*
 * Carries the values that identify a die set, can report whether its text values are filled, and
 * can copy itself.
 */
namespace Solsarel.M50.Desktop.Tech;

public class DieSetFingerprint
{
	/// <summary>
	/// Only the three strings are checked, so a zero CenterlineRadius or Angle still counts as
	/// populated, while whitespace text does not.
	/// </summary>
	public bool IsPopulated => !string.IsNullOrWhiteSpace(EncodedProfile) &&
	                           !string.IsNullOrWhiteSpace(LengthUnitAbbreviation) &&
	                           !string.IsNullOrWhiteSpace(PartNumber);

	public string EncodedProfile { get; set; } = string.Empty;
	public string LengthUnitAbbreviation { get; set; } = string.Empty;
	public double CenterlineRadius { get; set; }
	public double Angle { get; set; }
	public string PartNumber { get; set; } = string.Empty;

	public DieSetFingerprint Copy()
	{
		return new DieSetFingerprint
		{
			EncodedProfile = EncodedProfile,
			LengthUnitAbbreviation = LengthUnitAbbreviation,
			CenterlineRadius = CenterlineRadius,
			Angle = Angle,
			PartNumber = PartNumber
		};
	}
}
