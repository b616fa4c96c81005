/*
 * View model for a menu. While the view is active, it mirrors the menu's groups as MenuGroupVm
 * children built through the injected factory. It also re-raises the menu entry's property change
 * notifications on the dispatcher. FrameTitle, ToolbarPanelState and Enabled read straight through
 * to the wrapped Menu, so the forwarded notifications are what refresh bindings to them. Both
 * subscriptions are torn down when the view is deactivated.
 */
using DynamicData;
using DynamicData.Binding;
using Solsarel.Core.Factory;
using Solsarel.Core.Menus;
using Solsarel.Core.Reactive;
using Solsarel.Core.Translation;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace Solsarel.Core.Gui
{
	public class MenuVm : MenuEntryVmBase
	{
		public IFactory<MenuEntryVmBase, MenuVmFactoryArgs> Factory { get; }

		public bool FrameTitle => menu_.FrameTitle;

		public ToolbarMenuPanelStateVm ToolbarPanelState => menu_.ToolbarPanelState;

		public ReadOnlyObservableCollection<MenuGroupVm> MenuGroups => menuGroupsRo_;

		public bool ShowMenu
		{
			get { return showMenu_; }
			set { this.RaiseAndSetIfChanged(ref showMenu_, value); }
		}

		public bool Enabled => menu_.Enabled;

		public MenuVm(ISchedulerProvider schedulerProvider, ITranslationProvider translator,
			Menus.Menu menu, IFactory<MenuEntryVmBase, MenuVmFactoryArgs> factory,
			MenuVm parent = null, MenuPresentationContext presentationContext = MenuPresentationContext.Toolbar) : base(schedulerProvider, translator, menu)
		{
			menu_ = menu ?? throw new ArgumentNullException(nameof(menu));
			Factory = factory ?? throw new ArgumentNullException(nameof(factory));
			parent_ = parent;

			this.WhenActivated(disposables =>
			{
				// Bind assigns a new collection on each activation, and MenuGroups is null before
				// the first one. That is why a property change is raised after every update.
				// DisposeMany disposes the group view models as they are removed.
				menu_.Groups.Connect().
							ObserveOn(SchedulerProvider.Dispatcher).
							Transform(group => Factory.Create(
								new MenuVmFactoryArgs(SchedulerProvider, Translator, group, parent_ ?? this, MenuPresentationContext.Popup)) as MenuGroupVm).
							Bind(out menuGroupsRo_).
							DisposeMany().
							Subscribe(_ => { this.RaisePropertyChanged(nameof(MenuGroups)); }).
							DisposeWith(disposables);
				Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(h => MenuEntry.PropertyChanged += h, h => MenuEntry.PropertyChanged -= h).
					ObserveOn(SchedulerProvider.Dispatcher).
					Subscribe(args =>
					{
						// Null or empty property names are skipped rather than forwarded.
						if (!string.IsNullOrEmpty(args.EventArgs?.PropertyName))
						{
							this.RaisePropertyChanged(args.EventArgs?.PropertyName);
						}
					}).
					DisposeWith(disposables);
			});
		}

		private readonly Menus.Menu menu_;
		private readonly MenuVm parent_;
		private ReadOnlyObservableCollection<MenuGroupVm> menuGroupsRo_;
		private bool showMenu_;
	}
}
