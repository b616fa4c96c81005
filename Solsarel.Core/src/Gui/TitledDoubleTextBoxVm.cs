using Solsarel.Core.Reactive;
using Solsarel.Core.Translation;
using ReactiveUI;
using System;

namespace Solsarel.Core.Gui
{
    /// <summary>
    /// A view model for a titled double text box to allow titles and units to be updated easily.
    /// </summary>
    public class TitledDoubleTextBoxVm : ReactiveObject
    {
        private readonly ISchedulerProvider schedulerProvider_;
        private readonly string titleRoot_;
        private string title_;
        private DoubleTextBoxVm userInput_;

        /// <summary>
        /// Gets the scaled variance scale factor from <see cref="UserInput"/>.
        /// </summary>
        public double ScaledVariance => UserInput.ScaledVariance;

        /// <summary>
        /// Gets the precision from <see cref="UserInput"/>.
        /// </summary>
        public int Precision => UserInput.Precision;

        /// <summary>
        /// Gets the title.
        /// </summary>
        public string Title { get => title_; set => this.RaiseAndSetIfChanged(ref title_, value); }

        /// <summary>
        /// Gets the display units.
        /// </summary>
        public string DisplayUnits { get; private set; }

        /// <summary>
        /// Gets the view model that controls the scaled value input.
        /// </summary>
        public DoubleTextBoxVm UserInput { get => userInput_; private set => this.RaiseAndSetIfChanged(ref userInput_, value); }

        /// <summary>
        /// Creates a new instance of the <see cref="TitledDoubleTextBoxVm"/> class.
        /// </summary>
        /// <param name="titleRoot">The root title, e.g, Altitude.</param>
        /// <param name="schedulerProvider">The scheduler provider.</param>
        /// <param name="translationProvider">The translation service.</param>
        /// <param name="minValue">The minimum accepted value.</param>
        /// <param name="maxValue">The maximum accepted value.</param>
        /// <exception cref="ArgumentNullException"><paramref name="schedulerProvider"/> or <paramref name="translationProvider"/> is <see langword="null"/>.</exception>
        public TitledDoubleTextBoxVm(string titleRoot, ISchedulerProvider schedulerProvider, ITranslationProvider translationProvider, double minValue = double.MinValue, double maxValue = double.MaxValue)
        {
            schedulerProvider_ = schedulerProvider ?? throw new ArgumentNullException(nameof(schedulerProvider));
            // The translator is checked inline here because it is passed straight into the inner
            // box and not stored.
            UserInput = new DoubleTextBoxVm(schedulerProvider_, translationProvider ?? throw new ArgumentNullException(nameof(translationProvider)));

            titleRoot_ = titleRoot;
            // The title is built before any units are set, so at first it is only the root, for
            // example "Altitude".
            UpdateTitle();

            // The limits are applied after the inner box is created, through its setters.
            UserInput.MinValue = minValue;
            UserInput.MaxValue = maxValue;
        }

        /// <summary>
        /// Sets the display units this title represents.
        /// </summary>
        /// <param name="displayUnits">The units to display in the text marking.</param>
        public void SetDisplayUnits(string displayUnits)
        {
            DisplayUnits = displayUnits;
            // The title is rebuilt whenever units change, for example "Altitude (m)". Blank units
            // fall back to the bare root.
            UpdateTitle();
        }

        /// <summary>
        /// Sets the value directly to the numeric text box.
        /// </summary>
        /// <param name="newvalue">The value to assign.</param>
        public void SetValue(double newvalue) => UserInput.SetValue(newvalue);

        /// <summary>
        /// Sets the value format.
        /// </summary>
        /// <param name="formatString">The format string such as "F1".</param>
        /// <param name="precision">The precision corresponding to the format string.</param>
        public void SetValueFormat(string formatString, int precision)
        {
            UserInput.SetValueFormat(formatString, precision);
            // The title is rebuilt here as well, so it stays correct after a format change.
            UpdateTitle();
        }

        private void UpdateTitle()
        {
            // This reads DisplayUnits, so it must run after that property is assigned in
            // SetDisplayUnits.
            if (!string.IsNullOrWhiteSpace(DisplayUnits))
            {
                Title = $"{titleRoot_} ({DisplayUnits})";
            }
            else
            {
                Title = titleRoot_;
            }
        }
    }
}
