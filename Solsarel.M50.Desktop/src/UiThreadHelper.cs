using Avalonia.Threading;
using System;

namespace Solsarel.M50.Desktop
{
    /// <summary>
    /// Helper class for ensuring actions run on the UI thread for Avalonia applications.
    /// </summary>
    public static class UiThreadHelper
    {
        /// <summary>
        /// Executes an action on the UI thread. If already on the UI thread, runs synchronously.
        /// Otherwise, posts to the UI thread for asynchronous execution.
        /// </summary>
        /// <param name="action">The action to execute on the UI thread.</param>
        /// <remarks>
        /// This method checks if the current thread is the UI thread using <see cref="Dispatcher.CheckAccess"/>.
        /// If true, the action executes immediately. Otherwise, it's posted to <see cref="Dispatcher.UIThread"/>
        /// with default priority for non-blocking execution.
        /// </remarks>
        public static void RunOnUiThread(Action action)
        {
            // On the UI thread the action runs before this method returns. From any other thread
            // it is only queued, so callers cannot assume it has run.
            if (Dispatcher.UIThread.CheckAccess())
            {
                action();
            }
            else
            {
                // Exceptions from a posted action surface on the UI thread, not in the caller.
                Dispatcher.UIThread.Post(action);
            }
        }
    }
}
