/*
 * Shared base for menu entry view models. It holds the menu model and exposes its display fields,
 * translating title and tooltip texts through the translator on every read. The icon key and
 * minimum title width pass through unchanged.
 */
namespace Solsarel.Core.Gui {

	using System;

	using ReactiveUI;

	using Solsarel.Core.Menus;
	using Solsarel.Core.Reactive;
	using Solsarel.Core.Translation;

	public class MenuEntryVmBase : VmBase {
		protected IMenuEntry MenuEntry { get; }

		public string Title => Translator.Translate(MenuEntry.Title);

		public string Tooltip => Translator.Translate(MenuEntry.Tooltip);

		public string TooltipDetails => Translator.Translate(MenuEntry.TooltipDetails);

		public string IconKey => MenuEntry.IconKey;

		public double TitleMinWidth => MenuEntry.TitleMinWidth;

		public MenuEntryVmBase(
			ISchedulerProvider schedulerProvider,
			ITranslationProvider translator,
			IMenuEntry menuEntry)
			: base(schedulerProvider, translator) {
			MenuEntry = menuEntry ?? throw new ArgumentNullException(nameof(menuEntry));
		}
	}
}
