/*
 * Runs named jobs on the thread pool and keeps an observable list of the ones still registered.
 * Execute wraps each command in a BackgroundTask that gets RemoveTask as its removal callback. It
 * adds that task to the list, then starts the job with the task as both cancellation source and
 * progress sink. Observers read the list through ActiveTasks.
 */
using DynamicData;
using Solsarel.Core.Command;
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Solsarel.Core.Tasks
{
    public class BackgroundTaskManager : ICommandHandler<RunBackgroundTaskCommand>
    {
        #region Members

        private readonly SourceList<BackgroundTask> activeTasks_ = new SourceList<BackgroundTask>();

        #endregion Members

        #region Properties

        public IObservable<bool> EnabledObs => Observable.Return(true);
        public bool Enabled => true;
        private IObservableList<BackgroundTask> activeTasksRo_;

        /// <summary>
        /// The read-only view is built on first access and reused after that.
        /// </summary>
        public IObservableList<BackgroundTask> ActiveTasks => activeTasksRo_ ?? (activeTasksRo_ = activeTasks_.AsObservableList());

        #endregion Properties

        #region Command Handling

        public void Execute(RunBackgroundTaskCommand command)
        {
            if (command?.TaskFunc == null)
            { throw new ArgumentNullException(nameof(command)); }

            var newtask = new BackgroundTask(command.TaskName, RemoveTask);

            // The task is added to the list before it is started, so even a very short job finds
            // itself listed when it calls RemoveTask.
            activeTasks_.Add(newtask);
            // Task.Run returns at once, and Execute does not wait for the job.
            var runthread = Task.Run(() => command.TaskFunc.Invoke(command.TaskArgs, newtask.CancellationToken, newtask));
        }

        #endregion Command Handling

        #region Private Functions

        private void RemoveTask(BackgroundTask task)
        {
            // The Contains check makes a second removal of the same task do nothing.
            if (activeTasks_.Items.Contains(task))
            { activeTasks_.Remove(task); }
        }

        #endregion Private Functions
    }
}
