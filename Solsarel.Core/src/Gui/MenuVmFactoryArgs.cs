/*
 * Bundles everything the menu view model factory needs to build one entry.
 */
using Solsarel.Core.Menus;
using Solsarel.Core.Reactive;
using Solsarel.Core.Translation;
using System;

namespace Solsarel.Core.Gui
{
	public class MenuVmFactoryArgs
	{
		/// <summary>
		/// The scheduler provider, the translator and the menu item must be non-null and throw
		/// ArgumentNullException otherwise. The parent defaults to null and the context defaults to
		/// Toolbar.
		/// </summary>
		public MenuVmFactoryArgs(ISchedulerProvider schedulerProvider, ITranslationProvider translator, IMenuEntry menuItem, MenuVm parent = null,
			MenuPresentationContext presentationContext = MenuPresentationContext.Toolbar)
		{
			SchedulerProvider = schedulerProvider ?? throw new ArgumentNullException(nameof(schedulerProvider));
			Translator = translator ?? throw new ArgumentNullException(nameof(translator));
			MenuItem = menuItem ?? throw new ArgumentNullException(nameof(menuItem));
			Parent = parent;
			PresentationContext = presentationContext;
		}

		public ISchedulerProvider SchedulerProvider { get; }

		public ITranslationProvider Translator { get; }

		public MenuVm Parent { get; }

		public IMenuEntry MenuItem { get; }

		public MenuPresentationContext PresentationContext { get; }
	}
}
