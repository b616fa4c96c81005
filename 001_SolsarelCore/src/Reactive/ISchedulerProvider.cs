using System.Reactive.Concurrency;

namespace Solsarel.Core.Reactive
{
    /// <summary>
    /// The scheduler that runs work on the UI thread, for observables that update view models.
    /// </summary>
    public interface ISchedulerProvider
    {
        IScheduler Dispatcher { get; }
    }
}
