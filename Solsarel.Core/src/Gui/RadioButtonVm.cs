using ReactiveUI;
using System.Reactive;

namespace Solsarel.Core.Gui
{
    /// <summary>
    /// A view model that controls a single radio button which impersonates a boolean value.
    /// In the Gui the fundamental value is grouped into radio buttons with a <see cref="RadioButtonGroupVm"/>.
    /// </summary>
    public class RadioButtonVm : ReactiveObject
    {
        private bool selected_;

        /// <summary>
        /// Gets the value that this button impersonates.
        /// </summary>
        public IDisplayableValue ValueObject { get; }

        /// <summary>
        /// Gets or sets a value indicating whether the button is selected.
        /// </summary>
        public bool Selected { get => selected_; set=>this.RaiseAndSetIfChanged(ref selected_, value); }

        /// <summary>
        /// Gets a command to select this button.
        /// </summary>
        public ReactiveCommand<Unit, Unit> SelectButton { get; set; }

        /// <summary>
        /// Creates a new instance of the <see cref="RadioButtonVm"/> class.
        /// </summary>
        /// <param name="valueObject">The value object.</param>
        public RadioButtonVm(IDisplayableValue valueObject)
        {
            ValueObject = valueObject;

            // This command only turns the button on. Clearing the other buttons is left to the
            // owning group.
            SelectButton = ReactiveCommand.Create(() =>
            {
                Selected = true;
            });
        }
    }
}
