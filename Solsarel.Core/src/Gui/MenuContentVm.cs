/*
 * View model for a menu entry that hosts content: it exposes the entry's content view model and
 * view contract. While active, it re-raises change notifications for just those two properties on
 * the dispatcher.
 */
namespace Solsarel.Core.Gui {
	using System;
	using System.ComponentModel;
	using System.Reactive.Disposables;
	using System.Reactive.Linq;
	using ReactiveUI;
	using Solsarel.Core.Menus;
	using Solsarel.Core.Reactive;
	using Solsarel.Core.Translation;

	public class MenuContentVm : MenuEntryVmBase {
		private readonly MenuContentEntry entry_;

		public object ContentVm => entry_.ContentVm;

		public string ContentViewContract => entry_.ContentViewContract;

		public MenuContentVm(
			ISchedulerProvider schedulerProvider,
			ITranslationProvider translator,
			MenuContentEntry entry)
			: base(schedulerProvider, translator, entry) {
			entry_ = entry ?? throw new ArgumentNullException(nameof(entry));
			this.WhenActivated((CompositeDisposable disposables) => {
				// The subscription is tied to activation, so the handler is detached from the
				// entry when the view model deactivates.
				Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(h => entry_.PropertyChanged += h, h => entry_.PropertyChanged -= h)
					.ObserveOn(SchedulerProvider.Dispatcher)
					.Subscribe((args) => {
						// Only the two content properties are mapped; changes to other properties,
						// such as the title, are not forwarded by this class.
						switch (args.EventArgs.PropertyName) {
						case nameof(entry_.ContentVm):
							this.RaisePropertyChanged(nameof(ContentVm));
							break;
						case nameof(entry_.ContentViewContract):
							this.RaisePropertyChanged(nameof(ContentViewContract));
							break;
						default:
							break;
						}
					})
					.DisposeWith(disposables);
			});
		}
	}
}
