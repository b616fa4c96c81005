/*
 * Common base for activatable view models. It holds the scheduler provider and translator that
 * subclasses use, both required to be non-null, plus a settable Title that raises change
 * notifications.
 */
namespace Solsarel.Core.Gui {
	using System;
	using System.Reactive.Disposables;
	using System.Reactive.Linq;
	using ReactiveUI;
	using Solsarel.Core.Reactive;
	using Solsarel.Core.Translation;

	public class VmBase : ReactiveObject, IActivatableViewModel {
		private string title_;

		protected ISchedulerProvider SchedulerProvider { get; }
		protected ITranslationProvider Translator { get; }

		public string Title {
			get => title_;
			set => this.RaiseAndSetIfChanged(ref title_, value);
		}

		/// <summary>
		/// Subclasses register their WhenActivated subscriptions through this activator, which
		/// disposes them on deactivation.
		/// </summary>
		public ViewModelActivator Activator { get; } = new ViewModelActivator();

		public VmBase(
			ISchedulerProvider schedulerProvider,
			ITranslationProvider translator) {
			SchedulerProvider = schedulerProvider ?? throw new ArgumentNullException(nameof(schedulerProvider));
			Translator = translator ?? throw new ArgumentNullException(nameof(translator));
		}
	}
}
