/*
 * Maps menu model objects to view models by type. The constructor registers one creator per model
 * kind. Create first looks for a creator keyed by the exact runtime type, then falls back through
 * base-type checks in a fixed order. Menus and groups receive the factory itself, so they can
 * build their own children. Commands become sub-command view models inside popups, and each
 * successful creation is logged through MenuDiagnostics.
 */
namespace Solsarel.Core.Gui {

	using System;
	using System.Collections.Generic;
	using System.Linq;

	using Solsarel.Core.Factory;
	using Solsarel.Core.Menus;
	using Solsarel.Core.Reactive;
	using Solsarel.Core.Translation;

	public class MenuEntryVmFactory : IFactory<MenuEntryVmBase, MenuVmFactoryArgs> {
		/// <summary>
		/// Keyed by model type; Register uses Add, so registering the same type twice throws an
		/// ArgumentException.
		/// </summary>
		protected Dictionary<Type, Func<MenuVmFactoryArgs, MenuEntryVmBase>> FactoryFuncs { get; } = new Dictionary<Type, Func<MenuVmFactoryArgs, MenuEntryVmBase>>();
		public MenuEntryVmFactory() {
			Register(typeof(Menu), (MenuVmFactoryArgs args) =>
				new MenuVm(
					args.SchedulerProvider,
					args.Translator,
					args.MenuItem as Menu,
					this,
					args.Parent,
					args.PresentationContext));
			Register(typeof(MenuGroup), (MenuVmFactoryArgs args) =>
				new MenuGroupVm(
					args.SchedulerProvider,
					args.Translator,
					args.MenuItem as MenuGroup,
					this,
					args.Parent,
					args.PresentationContext));
			Register(typeof(MenuContentEntry), (MenuVmFactoryArgs args) =>
				new MenuContentVm(
					args.SchedulerProvider,
					args.Translator,
					args.MenuItem as MenuContentEntry));
			// Popup commands get the sub-command variant, which also exposes Enabled; every other
			// context gets a MenuCommandVm.
			Register(typeof(IMenuCommand), (MenuVmFactoryArgs args) => {
				if (args.PresentationContext == MenuPresentationContext.Popup) {
					return new MenuSubCommandVm(args.SchedulerProvider, args.Translator, args.MenuItem as IMenuCommand);
				}
				return new MenuCommandVm(args.SchedulerProvider, args.Translator, args.MenuItem as IMenuCommand);
			});
			// Checkable commands have a view model only in the popup context; any other context
			// throws NotImplementedException.
			Register(typeof(IMenuCheckableCommand), (MenuVmFactoryArgs args) =>
				(args.PresentationContext == MenuPresentationContext.Popup)
				? new MenuCheckableSubCommandVm(args.SchedulerProvider, args.Translator, args.MenuItem as IMenuCheckableCommand)
				: throw new NotImplementedException());
		}

		public Type GetRegisteredReturnType(Type type) =>
			throw new NotImplementedException();

		public void Register(Type t, Func<MenuVmFactoryArgs, MenuEntryVmBase> creator) =>
			FactoryFuncs.Add(t, creator);

		public MenuEntryVmBase Create(MenuVmFactoryArgs arg) {
			Type menuItemType = arg.MenuItem.GetType();
			// An exact runtime-type match wins here. The interface keys IMenuCommand and
			// IMenuCheckableCommand can never match, because GetType returns a concrete class, so
			// commands always reach the fallback checks below.
			if (FactoryFuncs.Keys.Contains(menuItemType)) {
				MenuEntryVmBase explicitVm = FactoryFuncs[menuItemType](arg);
				LogCreatedVm(arg, menuItemType, explicitVm, "explicit");
				return explicitVm;
			}
			else if (typeof(Menu).IsAssignableFrom(menuItemType)) {
				MenuEntryVmBase vm = FactoryFuncs[typeof(Menu)](arg);
				LogCreatedVm(arg, menuItemType, vm, "menu");
				return vm;
			}
			else if (typeof(MenuGroup).IsAssignableFrom(menuItemType)) {
				MenuEntryVmBase vm = FactoryFuncs[typeof(MenuGroup)](arg);
				LogCreatedVm(arg, menuItemType, vm, "group");
				return vm;
			}
			else if (typeof(IMenuCheckableCommand).IsAssignableFrom(menuItemType)) {
				MenuEntryVmBase vm = FactoryFuncs[typeof(IMenuCheckableCommand)](arg);
				LogCreatedVm(arg, menuItemType, vm, "checkable-command");
				return vm;
			}
			else if (typeof(IMenuCommand).IsAssignableFrom(menuItemType)) {
				MenuEntryVmBase vm = FactoryFuncs[typeof(IMenuCommand)](arg);
				LogCreatedVm(arg, menuItemType, vm, "command");
				return vm;
			}
			// Reached when the model is none of the known kinds; its context, type, title and icon
			// are logged before the throw.
			MenuDiagnostics.Log($"MenuEntryVmFactory missing registration context={arg.PresentationContext} model={menuItemType.FullName} title='{arg.MenuItem.Title}' icon='{arg.MenuItem.IconKey}'");
			throw new NotImplementedException();
		}

		private static void LogCreatedVm(MenuVmFactoryArgs arg, Type entryType, MenuEntryVmBase vm, string source) {
			MenuDiagnostics.Log($"MenuEntryVmFactory context={arg.PresentationContext} source={source} parent='{arg.Parent?.Title}' model={entryType.FullName} title='{arg.MenuItem.Title}' icon='{arg.MenuItem.IconKey}' -> vm={vm.GetType().FullName}");
		}
	}
}
