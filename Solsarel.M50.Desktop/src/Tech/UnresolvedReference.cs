namespace Solsarel.M50.Desktop.Tech;

/// <summary>
/// A material, profile or die set that a part file names but the library no longer holds, by id,
/// Guid nor fingerprint. Header says which reference it is; the rows show what the file recorded.
/// </summary>
public class UnresolvedReference
{
	public string Header { get; set; } = string.Empty;
	public IReadOnlyList<UnresolvedReferenceIdentityRow> IdentityRows { get; set; } = Array.Empty<UnresolvedReferenceIdentityRow>();
}

public class UnresolvedReferenceIdentityRow
{
	public string Label { get; set; } = string.Empty;
	public string Value { get; set; } = string.Empty;
}
