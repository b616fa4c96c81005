/*
 * Pairs an integer text input with a caption made of a title root plus optional units in brackets.
 * The constructor builds the input, sets the title and then applies the value limits.
 * SetDisplayUnits rebuilds the title, and SetValue passes straight through to the input.
 */
namespace Solsarel.Core.Gui {

	using System;

	using ReactiveUI;

	using Solsarel.Core.Gui;
	using Solsarel.Core.Reactive;
	using Solsarel.Core.Translation;

	public class TitledIntTextBoxVm : ReactiveObject {
		private readonly ISchedulerProvider schedulerProvider_;
		private readonly string titleRoot_;
		private string title_;
		private IntInputTextBoxVm userInput_;

		public string Title {
			get => title_;
			set => this.RaiseAndSetIfChanged(ref title_, value);
		}

		public string DisplayUnits { get; private set; }

		public IntInputTextBoxVm UserInput {
			get => userInput_;
			private set => this.RaiseAndSetIfChanged(ref userInput_, value);
		}

		public TitledIntTextBoxVm(
			string titleRoot,
			ISchedulerProvider schedulerProvider,
			ITranslationProvider translationProvider,
			int minValue = int.MinValue,
			int maxValue = int.MaxValue) {
			schedulerProvider_ = schedulerProvider ?? throw new ArgumentNullException(nameof(schedulerProvider));
			// The translator null check runs inside this argument, so a null translator throws
			// before the title root is stored.
			UserInput = new IntInputTextBoxVm(schedulerProvider_, translationProvider ?? throw new ArgumentNullException(nameof(translationProvider)));
			titleRoot_ = titleRoot;
			UpdateTitle();
			UserInput.MinValue = minValue;
			UserInput.MaxValue = maxValue;
		}

		public void SetDisplayUnits(string displayUnits) {
			DisplayUnits = displayUnits;
			UpdateTitle();
		}

		public void SetValue(int newvalue) =>
			UserInput.SetValue(newvalue);

		/// <summary>
		/// Example: root "Speed" with units "km/h" gives "Speed (km/h)". Null, empty or whitespace
		/// units give just "Speed".
		/// </summary>
		private void UpdateTitle() {
			if (!string.IsNullOrWhiteSpace(DisplayUnits)) {
				Title = titleRoot_ + " (" + DisplayUnits + ")";
			} else {
				Title = titleRoot_;
			}
		}
	}
}
