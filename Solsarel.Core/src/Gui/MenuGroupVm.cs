/*
 * View model for a group of menu entries. While active, it mirrors the group's observable entry
 * list into MenuItems. Each entry gets a child view model from the factory, built with this
 * group's parent and presentation context, and children are disposed when they are removed.
 * SelectedEntry works as a one-shot trigger: picking a sub-command runs it and closes the parent
 * menu, picking a submenu opens it, and the selection is then cleared.
 */
namespace Solsarel.Core.Gui {

	using System;
	using System.Collections.ObjectModel;
	using System.Linq;
	using System.Reactive;
	using System.Reactive.Disposables;
	using System.Reactive.Linq;
	using DynamicData;
	using ReactiveUI;
	using Solsarel.Core.Factory;
	using Solsarel.Core.Menus;
	using Solsarel.Core.Reactive;
	using Solsarel.Core.Translation;

	public class MenuGroupVm : MenuEntryVmBase {
		private readonly MenuVm parent_;
		private readonly MenuPresentationContext presentationContext_;
		private readonly IFactory<MenuEntryVmBase, MenuVmFactoryArgs> factory_;
		/// <summary>
		/// Assigned by Bind during activation, so MenuItems is null until the view model has first
		/// been activated.
		/// </summary>
		private ReadOnlyObservableCollection<MenuEntryVmBase> menuItemsRo_;
		private MenuEntryVmBase selectedEntry_;

		private MenuGroup MenuGroup => MenuEntry as MenuGroup;

		public ReadOnlyObservableCollection<MenuEntryVmBase> MenuItems => menuItemsRo_;

		public MenuEntryVmBase SelectedEntry {
			get => selectedEntry_;
			set => this.RaiseAndSetIfChanged(ref selectedEntry_, value);
		}

		public MenuGroupVm(
			ISchedulerProvider schedulerProvider,
			ITranslationProvider translator,
			MenuGroup menuGroup,
			IFactory<MenuEntryVmBase, MenuVmFactoryArgs> factory,
			MenuVm parent = null,
			MenuPresentationContext presentationContext = MenuPresentationContext.Toolbar)
			: base(schedulerProvider, translator, menuGroup) {
			factory_ = factory ?? throw new ArgumentNullException(nameof(factory));
			parent_ = parent;
			presentationContext_ = presentationContext;
			this.WhenActivated((CompositeDisposable disposables) => {
				MenuDiagnostics.Log($"MenuGroupVm activated context={presentationContext_} group='{MenuGroup.GroupName}' title='{MenuGroup.Title}' modelItems={MenuGroup.GroupEntries.Items.Count()}");
				MenuGroup.GroupEntries.Connect()
					.ObserveOn(SchedulerProvider.Dispatcher)
					.Transform(item => factory_.Create(new MenuVmFactoryArgs(SchedulerProvider, Translator, item, parent_, presentationContext_)), false)
					.Bind(out menuItemsRo_, resetThreshold: 25)
					.DisposeMany()
					.Subscribe(changes => {
						this.RaisePropertyChanged(nameof(MenuItems));
						MenuDiagnostics.Log($"MenuGroupVm items context={presentationContext_} group='{MenuGroup.GroupName}' title='{MenuGroup.Title}' vmItems={menuItemsRo_?.Count ?? 0} changes={changes.Count}");
					})
					.DisposeWith(disposables);
				this.WhenAnyValue(x => x.SelectedEntry)
					.ObserveOn(SchedulerProvider.Dispatcher)
					.Subscribe((x) => {
						if (selectedEntry_ != null) {
							if (selectedEntry_ is MenuSubCommandVm pmc) {
								pmc.Execute.Execute().Subscribe();
								if (parent_ != null) {
									parent_.ShowMenu = false;
								}
							}
							else if (selectedEntry_ is MenuVm mvm) {
								mvm.ShowMenu = true;
							}
							// Clearing lets the same entry be selected again, and the re-entrant
							// null value is ignored by the outer check. Entries that are neither
							// sub-commands nor menus are cleared with no action.
							SelectedEntry = null;
						}
					})
					.DisposeWith(disposables);
			});
		}
	}
}
