/*
 * Whether a file dialog picks a file to open or a place to save.
 */
namespace Solsarel.Core.Files
{
	public enum FileDialogType
	{
		Open,
		Save
	}
}
