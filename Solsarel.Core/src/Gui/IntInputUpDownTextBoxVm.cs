using Solsarel.Core.Reactive;
using Solsarel.Core.Translation;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Linq;

namespace Solsarel.Core.Gui
{
    /// <summary>
    /// A view model that implements functionality for an scrolling text box.
    /// </summary>
    public class IntInputUpDownTextBoxVm : IntInputTextBoxVm
    {
        private int tickFrequency_;

        /// <summary>
        /// Gets a command to increment the value.
        /// </summary>
        public ReactiveCommand<Unit, Unit> Increment { get; }

        /// <summary>
        /// Gets a command to decrement the value.
        /// </summary>
        public ReactiveCommand<Unit, Unit> Decrement { get; }

        /// <summary>
        /// Gets or sets the tick frequency. This is the amount the value changes during <see cref="Increment"/> or <see cref="Decrement"/> commands.
        /// </summary>
        public int TickFrequency { get => tickFrequency_; set => this.RaiseAndSetIfChanged(ref tickFrequency_, value); }

        /// <summary>
        /// Creates a new instance of the <see cref="IntInputUpDownTextBoxVm"/> class.
        /// </summary>
        /// <param name="schedulerProvider">The scheduler provider.</param>
        /// <param name="translator">The translation provider.</param>
        public IntInputUpDownTextBoxVm(ISchedulerProvider schedulerProvider, ITranslationProvider translator) : base(schedulerProvider, translator)
        {
            // SetValue clamps the result to MinValue and MaxValue, so stepping past a limit stops
            // at that limit and shows the range message.
            Increment = ReactiveCommand.Create(() => { SetValue(Value + TickFrequency); }, Observable.Return(true));
            // Value minus TickFrequency uses unchecked int arithmetic by default, so near
            // int.MinValue it can wrap before clamping. The commands can always execute.
            Decrement = ReactiveCommand.Create(() => { SetValue(Value - TickFrequency); }, Observable.Return(true));
        }
    }
}
