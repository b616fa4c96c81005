/*
 * Menu entry with the "File" icon whose Execute sends a fresh NewFileCommand<T> to the injected
 * command handler.
 */
using Solsarel.Core.Command;
using Solsarel.Core.Menus;

namespace Solsarel.Core.Files
{
	public class NewFileMenuEntry<T> : MenuCommandBase<NewFileCommand<T>> where T : IFileSerializableObject
	{
		public override void Execute()
		{
			CommandHandler.Execute(new NewFileCommand<T>());
		}

		public NewFileMenuEntry(ICommandHandler<NewFileCommand<T>> commandHandler) : base(commandHandler)
		{
			IconKey = "File";
		}
	}
}
