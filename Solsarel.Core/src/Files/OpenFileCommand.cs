/*
 * Requests opening a file of type T, with an optional dialog start directory and copy target, both
 * null when omitted.
 */
namespace Solsarel.Core.Files
{
	public class OpenFileCommand<T> where T : IFileSerializableObject
	{
		public string CopyToDirectory { get; }

		public string DialogInitialDirectory { get; }

		public OpenFileCommand(string dialogBaseDirectory = null, string copyToDirectory = null)
		{
			DialogInitialDirectory = dialogBaseDirectory;
			CopyToDirectory = copyToDirectory;
		}
	}
}
