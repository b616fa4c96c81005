/*
 * Mirrors a shared list of BackgroundTask objects as a collection of BackgroundTaskVm for the
 * view. On each activation it connects to the list and wraps every added task in its own view
 * model. It moves the changes to the dispatcher and binds them into a read-only collection that
 * follows later adds and removes.
 */
using Solsarel.Core.Gui;
using Solsarel.Core.Reactive;
using Solsarel.Core.Tasks;
using Solsarel.Core.Translation;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace Solsarel.Core.Tasks.Gui
{
    public class BackgroundTasksVm : VmBase
    {
        #region Members

        private readonly IObservableList<BackgroundTask> backgroundTasks_;
        private ReadOnlyObservableCollection<BackgroundTaskVm> backgroundTasksRo_;

        #endregion Members

        #region Properties

        /// <summary>
        /// Null until the first activation binds it.
        /// </summary>
        public ReadOnlyObservableCollection<BackgroundTaskVm> BackgroundTasks => backgroundTasksRo_;

        #endregion Properties

        #region Construction

        public BackgroundTasksVm(ISchedulerProvider schedulerProvider, ITranslationProvider translator, IObservableList<BackgroundTask> backgroundTasks)
            : base(schedulerProvider, translator)
        {
            backgroundTasks_ = backgroundTasks ?? throw new ArgumentNullException(nameof(backgroundTasks));

            this.WhenActivated(disposables =>
            {
                // Each activation builds a new collection and new item view models; disposing the
                // subscription on deactivation stops further updates.
                backgroundTasks_.Connect()
                    .Transform(task => new BackgroundTaskVm(SchedulerProvider, Translator, task))
                    .ObserveOn(SchedulerProvider.Dispatcher)
                    .Bind(out backgroundTasksRo_)
                    .Subscribe()
                    .DisposeWith(disposables);
                // Bind replaces the field after the property may already have been read, so the
                // view must be told to read it again.
                this.RaisePropertyChanged(nameof(BackgroundTasks));
            });   
        }

        #endregion Construction
    }
}
