using Solsarel.Core.Clipboard;
using Solsarel.Core.Reactive;
using Solsarel.Core.Translation;
using Solsarel.Core.Units;
using System;

namespace Solsarel.Core.Gui
{
    /// <summary>
    /// A light object holding common services that the UI itself may use.
    /// </summary>
    public class EditingVmCommonServices
    {
        /// <summary>
        /// Gets the scheduler provider.
        /// </summary>
        public ISchedulerProvider SchedulerProvider { get; }

        /// <summary>
        /// Gets the translator.
        /// </summary>
        public ITranslationProvider Translator { get; }

        /// <summary>
        /// Gets the clipboard provider.
        /// </summary>
        public IClipboardService Clipboard { get; }

        /// <summary>
        /// Gets the unit details provider.
        /// </summary>
        public IUnitDetailProvider UnitDetailProvider { get; }

        /// <summary>
        /// Creates a new instance of the <see cref="EditingVmCommonServices"/> class.
        /// </summary>
        /// <param name="schedulerProvider">The scheduler provider.</param>
        /// <param name="translator">The translation provider.</param>
        /// <param name="clipboard">The clipboard provider.</param>
        /// <param name="unitDetailProvider">The unit detail provider.</param>
        /// <exception cref="ArgumentNullException"><paramref name="schedulerProvider"/>, <paramref name="translator"/>, <paramref name="clipboard"/> or <paramref name="unitDetailProvider"/> is <see langword="null"/>.</exception>
        public EditingVmCommonServices(ISchedulerProvider schedulerProvider, ITranslationProvider translator, IClipboardService clipboard, IUnitDetailProvider unitDetailProvider)
        {
            // Every service is checked before any property is assigned in order, so a null
            // argument throws and no instance is ever returned with a missing service.
            SchedulerProvider = schedulerProvider ?? throw new ArgumentNullException(nameof(schedulerProvider));
            Translator = translator ?? throw new ArgumentNullException(nameof(translator));
            Clipboard = clipboard ?? throw new ArgumentNullException(nameof(clipboard));
            // Views can therefore read all four properties without null checks, because the
            // constructor is the only place they are set.
            UnitDetailProvider = unitDetailProvider ?? throw new ArgumentNullException(nameof(unitDetailProvider));
        }
    }
}
