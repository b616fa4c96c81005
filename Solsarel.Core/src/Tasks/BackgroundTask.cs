/*
 * Progress sink and cancellation handle for one named background job. Work reports
 * BackgroundTaskProgress through IProgress, which updates the observable Progress property, and
 * the finished callback runs whenever a report marks completion. CancelTask signals the token and
 * calls the same callback at once, so a completed report after cancelling calls it again.
 */
using System;
using System.Threading;
using ReactiveUI;

namespace Solsarel.Core.Tasks
{
    public class BackgroundTask : ReactiveObject, IProgress<BackgroundTaskProgress>
    {
        private readonly CancellationTokenSource cancellationTokenSource_ = new CancellationTokenSource();

        private BackgroundTaskProgress progress_;

        public BackgroundTask(string taskName, Action<BackgroundTask> finishedCallback)
        {
            TaskName = taskName ?? throw new ArgumentNullException(nameof(taskName));
            FinishedCallback = finishedCallback;
        }

        public string TaskName { get; }

        public CancellationToken CancellationToken => cancellationTokenSource_.Token;

        public BackgroundTaskProgress Progress
        {
            get => progress_;
            private set => this.RaiseAndSetIfChanged(ref progress_, value);
        }

        public Action<BackgroundTask> FinishedCallback { get; }

        public void Report(BackgroundTaskProgress progress)
        {
            // Progress is set before the callback runs, so the callback sees the final report.
            Progress = progress;
            if (progress.TaskCompleted)
            {
                FinishedCallback?.Invoke(this);
            }
        }

        public void CancelTask()
        {
            cancellationTokenSource_.Cancel();
            FinishedCallback?.Invoke(this);
        }
    }
}
