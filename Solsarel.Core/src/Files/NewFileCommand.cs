/*
 * Marker command with no data, used to request a new file of type T.
 */
namespace Solsarel.Core.Files
{
	public class NewFileCommand<T> where T : IFileSerializableObject
	{
	}
}
