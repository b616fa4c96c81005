/*
 * Opens one or more files chosen in an open dialog and adds each one to the workspace. When the
 * command names a copy-to folder, each chosen file is first copied there, asking before it
 * overwrites, and the copies are opened instead of the originals. Each file is loaded through the
 * factory, given its full path, and marked as saved.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Solsarel.Core.Command;
using Solsarel.Core.Dialog;
using System.Reactive.Linq;

namespace Solsarel.Core.Files.MultiDocument
{
    public class MultiDocumentOpenFileCommandHandler <T>
        : ICommandHandler<OpenFileCommand<T>>
        where T : IFileSerializableObject
    {
        private readonly MultiDocumentWorkspace<T> workspace_;
        private readonly IFileSerializableObjectFactory<T> factory_;
        private readonly IDialogService dialogService_;

        public MultiDocumentOpenFileCommandHandler(MultiDocumentWorkspace<T> workspace, IFileSerializableObjectFactory<T> factory, IDialogService dialogService)
        {
            workspace_ = workspace ?? throw new ArgumentNullException(nameof(workspace));
            factory_ = factory ?? throw new ArgumentNullException(nameof(factory));
            dialogService_ = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        }

        public void Execute(OpenFileCommand<T> command)
        {
            if (command == null)
                return;

            var dialogResult = dialogService_.ShowFileDialog(new DialogDescriptorFiles("Open "+ factory_.FileExtensionDescriptor.FileTypeDescription,
                                                             factory_.FileExtensionDescriptor, FileDialogType.Open, command.DialogInitialDirectory));
            // A null result or Cancel opens nothing.
            if (dialogResult == null || dialogResult.Result == DialogResult.Cancel)
                return;

            IEnumerable<string> filePaths = dialogResult.Paths;

            // The folder is created when it is missing, so the copies below always have a place to
            // land.
            if (!String.IsNullOrEmpty(command.CopyToDirectory))
            {
                if (!Directory.Exists(command.CopyToDirectory))
                {
                    Directory.CreateDirectory(command.CopyToDirectory);
                }

                var newPaths = new List<string>();

                foreach (var path in dialogResult.Paths)
                {
                    FileInfo fi = new FileInfo(path);
                    // Paths that do not exist on disk are dropped silently.
                    if (File.Exists(fi.FullName))
                    {
                        // Both sides go through NormalizeFileSlashes, so mixed separators still
                        // compare equal.
                        var moveDest = $"{command.CopyToDirectory}/{fi.Name}".NormalizeFileSlashes();
                        // The file already sits in the target folder, so it is not copied. It is
                        // added to newPaths as it is and opened in place.
                        if (fi.FullName.NormalizeFileSlashes() == moveDest)
                        {
                            newPaths.Add(moveDest);
                            continue;
                        }

                        if (File.Exists(moveDest))
                        {
                            var dres = dialogService_.ShowMessageDialog(new DialogDescriptorYesNoMessageBox("File already exists",
                                                                        "A file already exists in that location. Overwrite?",
                                                                        null, "Pen", true));
                            // Any answer other than Yes ends the whole command: files copied
                            // earlier in this loop stay copied but are not opened.
                            if (dres == null || dres.Result != DialogResult.Yes)
                                return;
                        }

                        // The last argument allows overwriting, which the user has just confirmed.
                        File.Copy(fi.FullName, moveDest, true);
                        newPaths.Add(moveDest);
                    }
                }

                filePaths = newPaths;
            }

            foreach (var path in filePaths)
            {
                FileInfo fi = new FileInfo(path);
                if (File.Exists(fi.FullName))
                {
                    // The factory loads the document from disk, and the full path is then stored
                    // so the workspace can detect duplicates by path.
                    var session = factory_.Create(fi.FullName);
                    session.Path = fi.FullName;
                    // Add's return code is not checked, so a path that is already open leaves the
                    // workspace unchanged.
                    workspace_.Add(session);
                    // Cleared after Add because the freshly loaded content matches the file on
                    // disk.
                    session.UnsavedChanges = false;
                }
            }
        }

        public IObservable<bool> EnabledObs => Observable.Return(true);
        public bool Enabled => true;
    }
}
