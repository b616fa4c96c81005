/*
 * Keeps the open tabs in a SourceList that is the only store. TabVms is a lazily created, cached
 * read-only view of that list. TabVmsCollection is a dispatcher-bound copy that is rebuilt on each
 * activation. ActiveTabVm is adjusted when the view activates and when the active tab is removed.
 * AddTabVm does not change the active tab.
 */
using DynamicData;
using DynamicData.Binding;
using Solsarel.Core.Reactive;
using Solsarel.Core.Translation;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace Solsarel.Core.Gui.Tabs
{
	public class TabManagerVm : VmBase
	{
		public TabVm ActiveTabVm
		{
			get { return activeTabVm_; }
			set { this.RaiseAndSetIfChanged(ref activeTabVm_, value); }
		}

		private IObservableList<TabVm> tabVmsList_;

		public IObservableList<TabVm> TabVms => tabVmsList_ ?? (tabVmsList_ = tabVms_.AsObservableList());

		public ReadOnlyObservableCollection<TabVm> TabVmsCollection => tabVmsRo_;

		public TabManagerVm(ISchedulerProvider schedulerProvider, ITranslationProvider translator) : base(schedulerProvider, translator)
		{
			this.WhenActivated(disposables =>
			{
				// On activation the first tab becomes active if none is active yet. Nothing
				// happens if the list is empty.
				if (ActiveTabVm == null && tabVms_.Count > 0)
				{
					ActiveTabVm = tabVms_.Items.FirstOrDefault();
				}

				tabVms_.Connect().
					ObserveOn(SchedulerProvider.Dispatcher).
					Bind(out tabVmsRo_).
					Subscribe().
					DisposeWith(disposables);
				// Bind has just replaced the collection reference, which is null before the first
				// activation, so bindings must be told to re-read it.
				this.RaisePropertyChanged(nameof(TabVmsCollection));
			});
		}

		public void AddTabVm(TabVm vm)
		{
			tabVms_.Add(vm);
		}

		public void RemoveTabVm(TabVm vm)
		{
			if (tabVms_.Items.Contains(vm))
			{
				tabVms_.Remove(vm);

				// Removing the active tab falls back to the first remaining one. With tabs A, B, C
				// and B active, removing B makes A active, and removing the last tab sets null.
				if (vm == ActiveTabVm)
				{
					ActiveTabVm = tabVms_.Items.FirstOrDefault();
				}
			}
		}

		private readonly SourceList<TabVm> tabVms_ = new SourceList<TabVm>();
		private TabVm activeTabVm_;
		private ReadOnlyObservableCollection<TabVm> tabVmsRo_;
	}
}
