/*
 * Holds the open documents of a multi-document editor in a DynamicData SourceList and tracks the
 * active document and the one active before it. When ActiveDocument changes, the workspace drops
 * its subscription to the old document's UnsavedChangesObs and subscribes to the new one,
 * mirroring the value into ActiveDocumentUnsaved. That property is also published as a connected,
 * replaying observable for command handlers that enable themselves from it. Remove picks the next
 * active document, and Dispose tears down all subscriptions and the list.
 */
using System;
using DynamicData;
using ReactiveUI;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Disposables;

using Solsarel.Core.Workspace;
using Solsarel.Core.Reactive;

namespace Solsarel.Core.Files.MultiDocument
{
    public class MultiDocumentWorkspace <T>
        : ReactiveObject
        , IWorkspace<T>
        where T : IFileSerializableObject
    {
        private readonly ISchedulerProvider schedulerProvider_;
        private readonly CompositeDisposable cleanup_ = new CompositeDisposable();
        /// <summary>
        /// The writable list; callers see only the read-only Documents view.
        /// </summary>
        private readonly SourceList<T> documentsList_ = new SourceList<T>();

        private bool disposed_;

        private string title_;
        private T activeDocument_;
        /// <summary>
        /// The previous active document; Remove falls back to it.
        /// </summary>
        private T lastActiveDocument_;

        /// <summary>
        /// Subscription to the current active document's UnsavedChangesObs. It is replaced on every
        /// change of active document.
        /// </summary>
        private IDisposable activeDocUnsavedSub_;
        private bool activeDocumentUnsaved_;

        public string Title
        {
            get => title_;
            set => this.RaiseAndSetIfChanged(ref title_, value);
        }

        private IObservableList<T> documents_;

        /// <summary>
        /// Created lazily on first access and then reused.
        /// </summary>
        public IObservableList<T> Documents => documents_ ?? (documents_ = documentsList_.AsObservableList());

        public T ActiveDocument
        {
            get => activeDocument_;
            set
            {
                // Recorded only on a real change, so setting the same document twice does not
                // overwrite the previous one.
                if (!object.Equals(activeDocument_, value))
                    lastActiveDocument_ = activeDocument_;
                this.RaiseAndSetIfChanged(ref activeDocument_, value);
            }
        }

        public bool ActiveDocumentUnsaved
        {
            get => activeDocumentUnsaved_;
            private set => this.RaiseAndSetIfChanged(ref activeDocumentUnsaved_, value);
        }

        public IObservable<bool> ActiveDocumentUnsavedObs { get; }

        public MultiDocumentWorkspace(ISchedulerProvider schedulerProvider)
        {
            schedulerProvider_ = schedulerProvider ?? throw new ArgumentNullException(nameof(schedulerProvider));

            // ActiveDocument notification should happen on the UI thread. So we can listen
            // to ActiveDocument.UnsavedChanges.
            this.WhenAnyValue(x => x.ActiveDocument)
                .ObserveOn(schedulerProvider_.Immediate)
                .Subscribe(doc =>
                {
                    // Removing the subscription from the CompositeDisposable also disposes it. The
                    // flag is reset to false so a null active document reads as having no unsaved
                    // changes.
                    if (activeDocUnsavedSub_ != null)
                    {
                        cleanup_.Remove(activeDocUnsavedSub_);
                        activeDocUnsavedSub_ = null;
                        ActiveDocumentUnsaved = false;
                    }

                    // Set property value.
                    if (ActiveDocument != null)
                    {
                        activeDocUnsavedSub_ = ActiveDocument.UnsavedChangesObs
                            .Subscribe(x => { ActiveDocumentUnsaved = x; })
                            .DisposeWith(cleanup_);
                    }
                })
                .DisposeWith(cleanup_);

            // StartWith and DistinctUntilChanged give each subscriber the current value first and
            // then only changes. Publish with an initial value replays the latest value, and
            // Connect in the constructor makes the stream live at once.
            var activeDocUnsavedEvent = this.WhenAnyValue(x => x.ActiveDocumentUnsaved)
                .ObserveOn(schedulerProvider_.Immediate)
                .StartWith(new[] { ActiveDocumentUnsaved })
                .DistinctUntilChanged()
                .Publish(ActiveDocumentUnsaved);
            ActiveDocumentUnsavedObs = activeDocUnsavedEvent;
            cleanup_.Add(activeDocUnsavedEvent.Connect());
        }

        public MultiDocumentCode Add(T doc)
        {
            if (doc == null)
                return MultiDocumentCode.Error;

            // Duplicates are detected by Path with ordinal, case-sensitive string equality.
            if (documentsList_.Items.FirstOrDefault(x => x.Path == doc.Path) != null)
                return MultiDocumentCode.ErrorAlreadyOpen;

            documentsList_.Add(doc);

            return MultiDocumentCode.Ok;
        }

        public void Remove(T doc)
        {
            if (doc == null)
                return;

            // For example, with A active and then B active, the previous document is A. Removing B
            // sets ActiveDocument to A, and the setter records B as previous. The next lines then
            // clear that reference to the removed document.
            ActiveDocument = object.Equals(lastActiveDocument_, doc) ? default(T) : lastActiveDocument_;
            if (object.Equals(lastActiveDocument_, doc))
                lastActiveDocument_ = default(T);

            if (documentsList_.Items.Contains(doc))
            {
                documentsList_.Remove(doc);

                // Only a document that was actually in the list is removed and disposed.
                if (doc is IDisposable d)
                {
                    d.Dispose();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposing cleanup_ also ends the subscription to the active document.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed_)
            {
                if (disposing)
                {
                    cleanup_.Dispose();
                    documentsList_.Dispose();
                }

                disposed_ = true;
            }
        }
    }
}
