/*
 * An immutable request to start a background job: a required name, the job delegate and an
 * optional argument object.
 */
using System;
using System.Threading;

namespace Solsarel.Core.Tasks
{
    public class RunBackgroundTaskCommand
    {
        #region Properties

        public string TaskName { get; }
        /// <summary>
        /// The job receives TaskArgs, a cancellation token and a progress sink, in that order.
        /// </summary>
        public Action<object, CancellationToken, IProgress<BackgroundTaskProgress>> TaskFunc { get; }
        public object TaskArgs { get; }

        #endregion Properties

        #region Construction

        public RunBackgroundTaskCommand(string taskName, Action<object, CancellationToken, IProgress<BackgroundTaskProgress>> taskFunc, object taskArgs)
        {
            TaskName = taskName ?? throw new ArgumentNullException(nameof(taskName));
            TaskFunc = taskFunc ?? throw new ArgumentNullException(nameof(taskFunc));
            // May be null; it is passed to the job unchanged.
            TaskArgs = taskArgs;
        }

        #endregion Construction
    }
}
