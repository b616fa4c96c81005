/*
 * Identifies a material profile by category path and encoded profile; it is populated only when
 * both are non-blank, and Copy returns a new instance with both values.
 */
namespace Solsarel.M50.Desktop.Tech;

public class MaterialProfileFingerprint
{
	public bool IsPopulated => !string.IsNullOrWhiteSpace(CategoryPath) && !string.IsNullOrWhiteSpace(EncodedProfile);

	public string CategoryPath { get; set; } = string.Empty;
	public string EncodedProfile { get; set; } = string.Empty;

	public MaterialProfileFingerprint Copy()
	{
		return new MaterialProfileFingerprint
		{ CategoryPath = CategoryPath, EncodedProfile = EncodedProfile };
	}
}
