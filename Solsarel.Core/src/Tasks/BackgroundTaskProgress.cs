/*
 * A snapshot a background job reports: overall progress and a completion flag.
 */
namespace Solsarel.Core.Tasks
{
    public struct BackgroundTaskProgress
    {
        #region Properties

        public int TotalProgress { get; set; }

        public bool TaskCompleted { get; set; }

        #endregion Properties
    }
}
