using System.Reactive.Concurrency;

namespace Solsarel.Core.Reactive
{
    /// <summary>
    /// Schedulers for observables that update view models: Dispatcher runs work on the UI thread,
    /// Immediate runs it at once on the calling thread.
    /// </summary>
    public interface ISchedulerProvider
    {
        IScheduler Dispatcher { get; }

        IScheduler Immediate { get; }
    }
}
