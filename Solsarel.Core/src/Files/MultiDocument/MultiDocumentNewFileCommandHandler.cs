/*
 * Creates a new document from the factory's defaults and adds it to the workspace; the handler is
 * always enabled.
 */
using System;

using Solsarel.Core.Command;
using Solsarel.Core.Dialog;
using System.Reactive.Linq;

namespace Solsarel.Core.Files.MultiDocument
{
    public class MultiDocumentNewFileCommandHandler <T>
        : ICommandHandler<NewFileCommand<T>>
        where T : IFileSerializableObject
    {
        private readonly MultiDocumentWorkspace<T> workspace_;
        private readonly IFileSerializableObjectFactory<T> factory_;

        public MultiDocumentNewFileCommandHandler(MultiDocumentWorkspace<T> workspace, IFileSerializableObjectFactory<T> factory)
        {
            workspace_ = workspace ?? throw new ArgumentNullException(nameof(workspace));
            factory_ = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public void Execute(NewFileCommand<T> command)
        {
            if (command == null)
                return;

            var fileObj = factory_.CreateDefault();
            // Marking the new document unsaved means closing it triggers the save prompt, and the
            // save handler's Enabled follows it once the document becomes active.
            fileObj.UnsavedChanges = true;
            workspace_.Add(fileObj);
        }

        public IObservable<bool> EnabledObs => Observable.Return(true);
        public bool Enabled => true;
    }
}
