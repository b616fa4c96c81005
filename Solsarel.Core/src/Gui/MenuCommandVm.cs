/*
 * View model for a menu command outside popups. Its Execute command's can-execute state follows
 * the command's enabled stream, observed on the dispatcher. While active, it forwards every named
 * property change of the underlying menu entry as its own.
 */
namespace Solsarel.Core.Gui {

	using System;
	using System.ComponentModel;
	using System.Reactive;
	using System.Reactive.Disposables;
	using System.Reactive.Linq;

	using ReactiveUI;

	using Solsarel.Core.Menus;
	using Solsarel.Core.Reactive;
	using Solsarel.Core.Translation;

	public class MenuCommandVm : MenuEntryVmBase {
		private ReactiveCommand<Unit, Unit> execute_;

		protected IMenuCommand MenuCommand => MenuEntry as IMenuCommand;

		public ReactiveCommand<Unit, Unit> Execute {
			get => execute_;
			private set => this.RaiseAndSetIfChanged(ref execute_, value);
		}

		public MenuCommandVm(
			ISchedulerProvider schedulerProvider,
			ITranslationProvider translator,
			IMenuCommand menuCommand)
			: base(schedulerProvider, translator, menuCommand) {
			Execute = ReactiveCommand.Create(() => {
				// Enabled is checked again when the command runs, so a call that arrives before a
				// disabled state has reached the dispatcher does nothing.
				if (MenuCommand.Enabled) {
					MenuCommand.Execute();
				}
			},
			MenuCommand.EnabledObs.ObserveOn(SchedulerProvider.Dispatcher));
			this.WhenActivated((CompositeDisposable disposables) => {
				Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(h => MenuEntry.PropertyChanged += h, h => MenuEntry.PropertyChanged -= h)
					.ObserveOn(SchedulerProvider.Dispatcher)
					.Subscribe((args) => {
						// Null or empty names, which mean that all properties changed, are dropped
						// rather than re-raised.
						if (!string.IsNullOrEmpty(args.EventArgs?.PropertyName)) {
							this.RaisePropertyChanged(args.EventArgs?.PropertyName);
						}
					})
					.DisposeWith(disposables);
			});
		}
	}
}
