/*
 * A message that describes a task's state, or its end when RemoveTask is set. Handlers identify
 * the task by owner and name.
 */
using System;

namespace Solsarel.Core.Tasks
{
    public class TaskCommand
    {
        #region Properties

        /// <summary>
        /// Handlers compare this by reference together with TaskName, so updates and removal must
        /// reuse the same owner instance.
        /// </summary>
        public object TaskOwner { get; }
        public string TaskName { get; }
        public string TaskDescription { get; }
        /// <summary>
        /// Stored as given; no range is enforced.
        /// </summary>
        public int Progress { get; }
        public bool RemoveTask { get; }

        #endregion Properties

        #region Construction

        public TaskCommand(object taskOwner, string taskName, string taskDescription, int progress, bool removeTask = false)
        {
            TaskOwner = taskOwner ?? throw new ArgumentNullException(nameof(taskOwner));
            TaskName = taskName;
            TaskDescription = taskDescription;
            Progress = progress;
            RemoveTask = removeTask;
        }

        #endregion Construction
    }
}
