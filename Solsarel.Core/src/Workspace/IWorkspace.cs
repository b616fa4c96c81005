using System;

namespace Solsarel.Core.Workspace
{
    /// <summary>
    /// A set of open documents with one active; ActiveDocumentUnsavedObs follows whether the
    /// active document holds unsaved changes.
    /// </summary>
    public interface IWorkspace<T>
    {
        T ActiveDocument { get; }

        bool ActiveDocumentUnsaved { get; }

        IObservable<bool> ActiveDocumentUnsavedObs { get; }
    }
}
