/*
 * Holds the settings for one file dialog: its title, the accepted extensions, the dialog type and
 * the directory it starts in. All values are stored as given, without null checks.
 */
using Solsarel.Core.Dialog;

namespace Solsarel.Core.Files
{
	public class DialogDescriptorFiles : IDialogDescriptor
	{
		public string Title { get; }

		public FileExtensionDescriptor Extensions { get; }

		public FileDialogType DialogType { get; }

		public string DefaultDirectory { get; }

		public DialogDescriptorFiles(string title, FileExtensionDescriptor extensions, FileDialogType dialogType, string defaultDirectory)
		{
			Title = title;
			Extensions = extensions;
			DialogType = dialogType;
			DefaultDirectory = defaultDirectory;
		}
	}
}
