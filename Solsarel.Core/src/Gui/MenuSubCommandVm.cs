/*
 * Popup-menu view model for a command. Its Execute command is gated by the command's enabled
 * stream, and its Enabled flag is re-raised on the dispatcher whenever that stream emits while the
 * view model is active.
 */
namespace Solsarel.Core.Gui {

	using System;
	using System.Reactive;
	using System.Reactive.Disposables;
	using System.Reactive.Linq;

	using ReactiveUI;

	using Solsarel.Core.Menus;
	using Solsarel.Core.Reactive;
	using Solsarel.Core.Translation;

	public class MenuSubCommandVm : MenuEntryVmBase {
		private ReactiveCommand<Unit, Unit> execute_;

		protected IMenuCommand MenuCommand => MenuEntry as IMenuCommand;

		public bool Enabled => MenuCommand.Enabled;

		public ReactiveCommand<Unit, Unit> Execute {
			get => execute_;
			private set => this.RaiseAndSetIfChanged(ref execute_, value);
		}

		public MenuSubCommandVm(
			ISchedulerProvider schedulerProvider,
			ITranslationProvider translator,
			IMenuCommand menuCommand)
			: base(schedulerProvider, translator, menuCommand) {
			Execute = ReactiveCommand.Create(() => {
				// Rechecked at run time, so a call made before a disabled state reaches the
				// dispatcher does nothing.
				if (MenuCommand.Enabled) {
					MenuCommand.Execute();
				}
			},
			MenuCommand.EnabledObs.ObserveOn(SchedulerProvider.Dispatcher));
			this.WhenActivated((CompositeDisposable disposables) => {
				MenuCommand.EnabledObs
					.ObserveOn(SchedulerProvider.Dispatcher)
					.Subscribe((_) => this.RaisePropertyChanged(nameof(Enabled)))
					.DisposeWith(disposables);
			});
		}
	}
}
