/*
 * Pairs a file type description with its extensions. The constructor copies the given sequence
 * into a new list, so later changes to the source do not reach Extensions.
 */
using System.Collections.Generic;

namespace Solsarel.Core.Files
{
	public class FileExtensionDescriptor
	{
		public string FileTypeDescription { get; }

		public List<string> Extensions { get; }

		public FileExtensionDescriptor(string fileTypeDescription, IEnumerable<string> extensions)
		{
			FileTypeDescription = fileTypeDescription;
			Extensions = new List<string>();

			foreach (var ext in extensions)
            {
                Extensions.Add(ext);
            }
		}
	}
}
