/*
 * Lets only one task at a time hold the slot. The first TaskCommand that is not a removal becomes
 * ActiveTask, and Enabled stays false until a removal with the same owner and name clears it. Each
 * change to ActiveTask raises Enabled. That feeds a published observable, which the constructor
 * connects and Dispose releases.
 */
using Solsarel.Core.Command;
using Solsarel.Core.Reactive;
using ReactiveUI;
using System;
using System.Reactive.Linq;

namespace Solsarel.Core.Tasks
{
    public class TaskMutexHandler : ReactiveObject, ICommandHandler<TaskCommand>, IDisposable
    {
        #region Members

        private bool disposed_;
        private readonly IDisposable cleanup_;
        private readonly ISchedulerProvider schedulerProvider_;

        #endregion Members

        #region Properties
        public IObservable<bool> EnabledObs { get; }

        /// <summary>
        /// Derived only from ActiveTask, whose setter raises this change by hand.
        /// </summary>
        public bool Enabled => ActiveTask == null;

        private TaskCommand activeTask_;
        public TaskCommand ActiveTask
        {
            get => activeTask_;
            private set
            {
                this.RaiseAndSetIfChanged(ref activeTask_, value);
                this.RaisePropertyChanged(nameof(Enabled));
            }
        }

        #endregion Properties

        #region Construction

        public TaskMutexHandler(ISchedulerProvider schedulerProvider)
        {
            schedulerProvider_ = schedulerProvider ?? throw new ArgumentNullException(nameof(schedulerProvider));

            // Publish with an initial value gives late subscribers the current state at once, and
            // StartWith supplies the value at construction time.
            var taskenabled = this.WhenAnyValue(x => x.Enabled)
                .ObserveOn(schedulerProvider_.Immediate)
                .StartWith(Enabled)
                .Publish(Enabled);

            EnabledObs = taskenabled;

            // Connect the connectable observable
            cleanup_ = taskenabled.Connect();
        }

        #endregion Construction

        #region Command Handling

        public void Execute(TaskCommand command)
        {
            if (null != command)
            {
                // Commands that arrive while a task holds the slot, including progress updates for
                // that task, are ignored. Example: A holds the slot and B starts; when A is
                // removed, B is not promoted and the slot becomes empty.
                if (ActiveTask == null)
                { if (!command.RemoveTask) { ActiveTask = command; } }
                else if ((ActiveTask.TaskOwner == command.TaskOwner) && (ActiveTask.TaskName == command.TaskName) && command.RemoveTask)
                { ActiveTask = null; }
            }
        }

        #endregion Command Handling

        #region IDisposable Support

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed_)
            {
                if (disposing)
                {
                    // After this, EnabledObs receives no further values.
                    cleanup_.Dispose();
                }
                disposed_ = true;
            }
        }

        #endregion IDisposable Support
    }
}
