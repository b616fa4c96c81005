/*
 * Identifies a material by category path and name; it is populated only when both are non-blank,
 * and Copy returns a new instance with both values.
 */
namespace Solsarel.M50.Desktop.Tech;

public class MaterialFingerprint
{
	public bool IsPopulated => !string.IsNullOrWhiteSpace(CategoryPath) && !string.IsNullOrWhiteSpace(Name);

	public string CategoryPath { get; set; } = string.Empty;
	public string Name { get; set; } = string.Empty;

	public MaterialFingerprint Copy()
	{
		return new MaterialFingerprint { CategoryPath = CategoryPath, Name = Name };
	}
}
