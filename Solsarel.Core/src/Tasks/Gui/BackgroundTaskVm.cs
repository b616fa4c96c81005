/*
 * View model for one background task: it exposes the translated name and the task's progress. On
 * activation it builds a command that cancels the task and starts raising Progress on the
 * dispatcher whenever the task's progress changes.
 */
using Solsarel.Core.Gui;
using Solsarel.Core.Reactive;
using Solsarel.Core.Translation;
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace Solsarel.Core.Tasks.Gui
{
    public class BackgroundTaskVm : VmBase
    {
        #region BackgroundTask Members

        private readonly BackgroundTask task_;

        #endregion BackgroundTask Members

        #region Properties

        /// <summary>
        /// Translated again on every read.
        /// </summary>
        public string TaskName => Translator.Translate(task_.TaskName);

        public int Progress => task_.Progress.TotalProgress;

        public ReactiveCommand<Unit, Unit> CancelTaskCommand { get; private set; }

        #endregion Properties

        #region Construction

        public BackgroundTaskVm(ISchedulerProvider schedulerProvider, ITranslationProvider translator, BackgroundTask task)
            : base(schedulerProvider, translator)
        {
            task_ = task ?? throw new System.ArgumentNullException(nameof(task));

            // The command and the progress subscription are made per activation; the subscription
            // ends with disposables.
            this.WhenActivated(disposables =>
            {
                CancelTaskCommand = ReactiveCommand.Create(() => task_.CancelTask());
                // CancelTaskCommand is assigned after construction, so bindings need this
                // notification to pick it up.
                this.RaisePropertyChanged(nameof(CancelTaskCommand));

                this.WhenAnyValue(x => x.task_.Progress)
                    .ObserveOn(SchedulerProvider.Dispatcher)
                    .Subscribe(_ => this.RaisePropertyChanged(nameof(Progress)))
                    .DisposeWith(disposables);
            });
        }
        #endregion Construction
    }
}
