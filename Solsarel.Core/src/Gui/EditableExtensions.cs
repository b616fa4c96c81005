using System;
using System.Linq.Expressions;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Solsarel.Core.Reactive;
using ReactiveUI;

namespace Solsarel.Core.Gui
{
    public static class EditableExtensions
    {
        public static void WatchCommittedVmValue<T, TRet>(
            this T vm,
            Expression<Func<T, TRet>> property,
            Action<TRet> whenChanged,
            CompositeDisposable disposables) where T: ReactiveObject
        {
            // Reacts to every change without throttling or a change of thread, so the callback
            // runs on the thread that raised the change.
            vm.WhenAnyValue(property)
                .Subscribe(whenChanged)
                .DisposeWith(disposables);
        }

        /// <summary>
        /// Subscribes for VM changes on the UI thread, throttled to prevent
        /// rapid event firing. Used for updating the ViewState and immediately
        /// attempting a commit to the model. The target reaction must take
        /// 'Throttle' time or less, else it can be executed multiple times.
        /// ViewState updates for focused controls trigger further persistence
        /// throttles.
        /// </summary>
        public static void WatchVmValue<T, TRet>(
            this T vm,
            ISchedulerProvider schedulerProvider,
            Expression<Func<T, TRet>> property,
            Action<TRet> whenChanged,
            CompositeDisposable disposables,
            double throttleMs = 250) where T: ReactiveObject
        {
            // Throttle emits only after the value has been quiet for throttleMs. At the default of
            // 250, typing faster than every 250 ms produces a single callback with the last value.
            vm.WhenAnyValue(property)
                      .Throttle(TimeSpan.FromMilliseconds(throttleMs))
                      .ObserveOn(schedulerProvider.Dispatcher)
                      .Subscribe(whenChanged)
                      .DisposeWith(disposables);
        }
    }
}
