/*
 * Pairs the outcome of a file dialog with the chosen paths, both stored as given without null
 * checks.
 */
using Solsarel.Core.Dialog;
using System.Collections.Generic;

namespace Solsarel.Core.Files
{
	public class FileDialogResult : IDialogResult<DialogDescriptorFiles>
	{
		public DialogResult Result { get; }

		public IEnumerable<string> Paths { get; }

		public FileDialogResult(DialogResult result, IEnumerable<string> paths)
		{
			Result = result;
			Paths = paths;
		}
	}
}
