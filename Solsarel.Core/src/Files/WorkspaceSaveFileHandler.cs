/*
 * Saves a document through the injected serializer. It shows a save dialog first when the document
 * has no path yet or the command asks for Save As. Its enabled state follows the workspace's
 * active document, not the document in the command.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using Solsarel.Core.Command;
using Solsarel.Core.Dialog;
using Solsarel.Core.Workspace;

namespace Solsarel.Core.Files
{
    public class WorkspaceSaveFileHandler<T>
        : IFilteredFileCommandHandler<SaveFileCommand<T>>
        where T : IFileSerializableObject
    {
        private readonly IWorkspace<T> workspace_;
        private readonly IDialogService dialogService_;
        private readonly FileSerializer serializer_;

        public FileExtensionDescriptor SupportedExtensions => serializer_.FileExtensionDescriptor;

        public WorkspaceSaveFileHandler(IWorkspace<T> workspace, IDialogService dialogService, FileSerializer serializer)
        {
            workspace_ = workspace ?? throw new ArgumentNullException(nameof(workspace));
            dialogService_ = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            serializer_ = serializer ?? throw new ArgumentNullException(nameof(serializer));
        }

        public void Execute(SaveFileCommand<T> command)
        {
            if (command == null || command.FileObject == null)
                return;

            var fileObj = command.FileObject;
            // A blank path always triggers the dialog, even when SaveAs is false; this is how the
            // close handler's save of a new document asks for a location.
            if (string.IsNullOrWhiteSpace(fileObj.Path) || command.SaveAs)
            {
                var dialogResult = dialogService_.ShowFileDialog(new DialogDescriptorFiles("Save "+ SupportedExtensions.FileTypeDescription, 
                                                                                            SupportedExtensions,
                                                                                            FileDialogType.Save,
                                                                                            command.DialogInitialDirectory));
                // Cancel returns before serializing, so the document keeps its old path and
                // unsaved state.
                if (dialogResult == null || dialogResult.Result == DialogResult.Cancel)
                    return;

                fileObj = command.FileObject;
                // Only the first chosen path is used.
                fileObj.Path = dialogResult.Paths.First();
            }

            serializer_.Serialize(command.FileObject);
        }

      
        /// <summary>
        /// Enabled follows the active document's unsaved flag, even though Execute may save another
        /// document.
        /// </summary>
        public IObservable<bool> EnabledObs => workspace_.ActiveDocumentUnsavedObs;
        public bool Enabled => workspace_.ActiveDocumentUnsaved;
    }
}
