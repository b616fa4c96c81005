/*
 * Closes a document in a multi-document workspace. If the document has unsaved changes, it first
 * asks Yes, No or Cancel. Yes hands the document to the injected save handler, No discards the
 * changes, and Cancel keeps the document open. The document is removed from the workspace only
 * when nothing is still unsaved or the user declined to save.
 */
using System;
using System.IO;
using Solsarel.Core.Command;
using Solsarel.Core.Dialog;
using System.Reactive.Linq;

namespace Solsarel.Core.Files.MultiDocument
{
    public class MultiDocumentCloseFileCommandHandler<T>
        : ICommandHandler<CloseFileCommand<T>>
        where T : IFileSerializableObject
    {
        private readonly IFilteredFileCommandHandler <SaveFileCommand<T>> saveHandler_;
        private readonly IDialogService dialogService_;
        private readonly MultiDocumentWorkspace<T> workspace_;

        public MultiDocumentCloseFileCommandHandler(MultiDocumentWorkspace<T> workspace, IDialogService dialogService, IFilteredFileCommandHandler<SaveFileCommand<T>> saveHandler)
        {
            workspace_ = workspace ?? throw new ArgumentNullException(nameof(workspace));
            dialogService_ = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            saveHandler_ = saveHandler ?? throw new ArgumentNullException(nameof(saveHandler));
        }

        /// <summary>
        /// A null command is ignored. Apart from that, FileObject is read with no null check.
        /// </summary>
        public void Execute(CloseFileCommand<T> command)
        {
            if (command == null)
                return;

            if (command.FileObject.UnsavedChanges)
            {
                var dialogRslt = dialogService_.ShowMessageDialog(new DialogDescriptorYesNoMessageBox("Unsaved Changes",
                                                                                                      "Do you want to save this document before closing?",
                                                                                                      null, string.Empty, true));

                // A result that is not a DialogResultStandard skips both the Cancel and Yes
                // branches and goes straight to removal.
                var saveResultStd = dialogRslt as DialogResultStandard;
                if (saveResultStd != null)
                {
                    DialogResultStandard res = saveResultStd;
                    if (res.Result == DialogResult.Cancel)
                        return;
                    else if (res.Result == DialogResult.Yes)
                    {
                        // The save dialog starts in the folder of the document's current path, and
                        // in a default folder when the document has never been saved.
                        string dir = null;
                        if (!string.IsNullOrEmpty(command.FileObject.Path))
                        {
                            dir = System.IO.Path.GetDirectoryName(command.FileObject.Path);
                        }
                        // If the save dialog is cancelled inside this call, the changes remain
                        // unsaved and the close is aborted.
                        saveHandler_.Execute(new SaveFileCommand<T>(command.FileObject, false, dir));
                        if (command.FileObject.UnsavedChanges)
                            return;
                    }
                }
            }

            // Reached when the document had no unsaved changes, when the user answered No, or when
            // the save cleared UnsavedChanges.
            workspace_.Remove(command.FileObject);
        }

        public IObservable<bool> EnabledObs => Observable.Return(true);
        public bool Enabled => true;
    }
}
