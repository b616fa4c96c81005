/*
 * Popup-menu view model for a checkable command. It keeps the inherited sub-command execute
 * behaviour and adds a Checked flag read straight from the command.
 */
namespace Solsarel.Core.Gui {
	using System;
	using System.Reactive.Disposables;
	using System.Reactive.Linq;

	using DynamicData;
	using ReactiveUI;

	using Solsarel.Core.Menus;
	using Solsarel.Core.Translation;
	using Solsarel.Core.Reactive;

	public class MenuCheckableSubCommandVm : MenuSubCommandVm {
		private readonly IMenuCheckableCommand checkableCommand_;

		public bool Checked => checkableCommand_.Checked;

		public MenuCheckableSubCommandVm(
			ISchedulerProvider schedulerProvider,
			ITranslationProvider translator,
			IMenuCheckableCommand menuCommand)
			: base(schedulerProvider, translator, menuCommand) {
			checkableCommand_ = menuCommand;
			this.WhenActivated((CompositeDisposable disposables) => {
				// While the view model is active, each Checked change on the command is moved to
				// the dispatcher and re-raised as this object's own Checked change, so bound views
				// refresh.
				this.WhenAnyValue(x => x.checkableCommand_.Checked)
								.ObserveOn(SchedulerProvider.Dispatcher)
								.Subscribe((_) => this.RaisePropertyChanged(nameof(Checked)))
								.DisposeWith(disposables);
			});
		}
	}
}
