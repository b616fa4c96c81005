using DynamicData;
using DynamicData.Binding;
using Solsarel.Core.Reactive;
using Solsarel.Core.Tasks;
using Solsarel.Core.Translation;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace Solsarel.Core.Gui
{
    /// <summary>
    /// A view model that visualises <see cref="MultipleTaskHandler"/>.
    /// </summary>
    public class MultipleTaskHandlerVm : VmBase
    {
        private readonly MultipleTaskHandler handler_;
        /// <summary>
        /// This stays null until the first activation binds it, so Tasks is null before activation.
        /// </summary>
        private ReadOnlyObservableCollection<TaskVm> tasksRo_;

        /// <summary>
        /// Gets the currently active tasks.
        /// </summary>
        public ReadOnlyObservableCollection<TaskVm> Tasks => tasksRo_;

        /// <summary>
        /// Creates a new instance of the <see cref="MultipleTaskHandlerVm"/> class.
        /// </summary>
        /// <param name="schedulerProvider">The scheduler provider.</param>
        /// <param name="translator">The translator.</param>
        /// <param name="handler">The task handler to display.</param>
        /// <exception cref="ArgumentNullException"><paramref name="handler"/> is <see langword="null"/>.</exception>
        public MultipleTaskHandlerVm(ISchedulerProvider schedulerProvider, ITranslationProvider translator, MultipleTaskHandler handler) : base(schedulerProvider, translator)
        {
            handler_ = handler ?? throw new ArgumentNullException(nameof(handler));

            this.WhenActivated(disposables =>
            {
                // Each task in the handler list is wrapped in a TaskVm on the dispatcher, and
                // DisposeMany disposes a wrapper when its task leaves the list or the view
                // deactivates.
                handler_.TaskList.Connect()
                    .ObserveOn(SchedulerProvider.Dispatcher)
                    .Transform(tcmd => new TaskVm(SchedulerProvider, Translator, tcmd))
                    .Bind(out tasksRo_)
                    .DisposeMany()
                    .Subscribe()
                    .DisposeWith(disposables);
                this.RaisePropertyChanged(nameof(Tasks));
            });
        }
    }
}
