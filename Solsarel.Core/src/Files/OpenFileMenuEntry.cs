/*
 * Menu entry with the "Folder" icon whose Execute sends an OpenFileCommand<T> with no directories
 * set to its handler.
 */
using Solsarel.Core.Command;
using Solsarel.Core.Menus;

namespace Solsarel.Core.Files
{
	public class OpenFileMenuEntry<T> : MenuCommandBase<OpenFileCommand<T>> where T : IFileSerializableObject
	{
		public override void Execute()
		{
			CommandHandler.Execute(new OpenFileCommand<T>());
		}

		public OpenFileMenuEntry(ICommandHandler<OpenFileCommand<T>> commandHandler) : base(commandHandler)
		{
			IconKey = "Folder";
		}
	}
}
