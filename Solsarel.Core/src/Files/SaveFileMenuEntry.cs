/*
 * A menu entry that saves the workspace's active document through the injected save handler. It
 * does nothing when no document is active.
 */
using System;
using System.IO;
using Solsarel.Core.Menus;
using Solsarel.Core.Command;
using Solsarel.Core.Workspace;

namespace Solsarel.Core.Files
{
    public class SaveFileMenuEntry<T> : MenuCommandBase<SaveFileCommand<T>>
        where T : IFileSerializableObject
    {
        private readonly IWorkspace<T> workspace_;

        public override void Execute()
        {
            if (workspace_.ActiveDocument != null)
            {
                // A never-saved document has no path, so the dialog directory stays null.
                string dir = null;
                if (!string.IsNullOrEmpty(workspace_.ActiveDocument.Path))
                {
                    dir = System.IO.Path.GetDirectoryName(workspace_.ActiveDocument.Path);
                }

                CommandHandler.Execute(new SaveFileCommand<T>(workspace_.ActiveDocument, false, dir));
            }
        }

        public SaveFileMenuEntry(ICommandHandler<SaveFileCommand<T>> commandHandler, IWorkspace<T> workspace)
            : base(commandHandler)
        {
            workspace_ = workspace ?? throw new ArgumentNullException(nameof(workspace));

            IconKey = "ContentSave";
        }
    }
}
