using Solsarel.Core.Reactive;
using Solsarel.Core.Tasks;
using Solsarel.Core.Translation;
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace Solsarel.Core.Gui
{
    /// <summary>
    /// A standard view model for a splash dialog window that can show a background image,
    /// and tasks currently running.
    /// </summary>
    public class SplashDialogVm : VmBase
    {
        private readonly MultipleTaskHandler taskHandler_;
        private string? splashImagePath_;
        public string taskDescription_;
        public string buildVersion_;

        /// <summary>
        /// Gets or sets a splash image path.
        /// </summary>
        public string? SplashImagePath { get => splashImagePath_; set=>this.RaiseAndSetIfChanged(ref splashImagePath_, value); }

        /// <summary>
        /// Gets the task description, which is a translation of the most fundamental task waiting to complete.
        /// </summary>
        public string TaskDescription { get => taskDescription_; private set => this.RaiseAndSetIfChanged(ref taskDescription_, value); }

        /// <summary>
        /// Gets the build title.
        /// </summary>
        public string BuildTitle => Translator.Translate("Build: ");

        /// <summary>
        /// Gets the build version.
        /// </summary>
        public string BuildVersion { get => buildVersion_; set => this.RaiseAndSetIfChanged(ref buildVersion_, value); }

        /// <summary>
        /// Creates a new instance of the <see cref="SplashDialogVm"/> class.
        /// </summary>
        /// <param name="schedulerProvider">The scheduler provider.</param>
        /// <param name="translator">The translation service.</param>
        /// <param name="taskHandler">The task handler to use to get information about waiting tasks.</param>
        /// <exception cref="ArgumentNullException"><paramref name="taskHandler"/> is <see langword="null"/>.</exception>
        public SplashDialogVm(ISchedulerProvider schedulerProvider, ITranslationProvider translator, MultipleTaskHandler taskHandler) : base(schedulerProvider, translator)
        {
            taskHandler_ = taskHandler ?? throw new ArgumentNullException(nameof(taskHandler));

            this.WhenActivated(disposables =>
            {
                // Any change to the list recomputes the text from the handler's first item, not
                // from the change set.
                taskHandler_.TaskList.Connect()
                    .ObserveOn(SchedulerProvider.Dispatcher)
                    .Subscribe(_ =>
                    {
                        // The first item in the task list is taken as the task to describe.
                        TaskCommand? cmd = taskHandler_.TaskList.Items.FirstOrDefault();

                        if (cmd != null)
                        {
                            TaskDescription = Translator.Translate(cmd.TaskDescription);
                        }
                        else
                        {
                            // When no task is pending, a translated default is shown, so the text
                            // is never left blank after the first change.
                            TaskDescription = Translator.Translate("Please wait");
                        }
                    })
                    .DisposeWith(disposables);
            });
        }
    }
}
