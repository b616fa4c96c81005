using Solsarel.Core.Reactive;
using Solsarel.Core.Tasks;
using Solsarel.Core.Translation;
using System;
using System.Reactive.Linq;

namespace Solsarel.Core.Gui
{
    /// <summary>
    /// A view model that encasulates a <see cref="TaskCommand"/> and adds to its translation ability.
    /// </summary>
    public class TaskVm : VmBase
    {
        private readonly TaskCommand command_;

        /// <summary>
        /// Gets the task name.
        /// </summary>
        public string TaskName => Translator.Translate(command_.TaskName);

        /// <summary>
        /// Gets the task description.
        /// </summary>
        public string TaskDescription => Translator.Translate(command_.TaskDescription);

        /// <summary>
        /// Gets a value indicating whether the task progress is indeterminate.
        /// </summary>
        public bool TaskProgressIndeterminate => command_.Progress < 0;

        /// <summary>
        /// Gets the task progress.
        /// </summary>
        public int TaskProgress => command_.Progress;

        /// <summary>
        /// Creates a new instance of the <see cref="TaskVm"/> class.
        /// </summary>
        /// <param name="schedulerProvider">The scheduler provider.</param>
        /// <param name="translator">The translator.</param>
        /// <param name="command">The command to watch.</param>
        /// <exception cref="ArgumentNullException"><paramref name="command"/> is <see langword="null"/>.</exception>
        public TaskVm(ISchedulerProvider schedulerProvider, ITranslationProvider translator, TaskCommand command) : base(schedulerProvider, translator)
        {
            command_ = command ?? throw new ArgumentNullException(nameof(command));
        }
    }
}
