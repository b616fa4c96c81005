/*
 * Wraps a single hierarchical view model as the root of a tree. Children is a one-item collection
 * holding the wrapped child. The root's name is the child's name, re-raised on the dispatcher
 * whenever it changes. Both subscriptions are made in the constructor rather than on activation.
 */
namespace Solsarel.Core.Gui {
	using System;
	using System.Collections.ObjectModel;
	using System.Reactive.Disposables;
	using System.Reactive.Linq;
	using DynamicData;
	using ReactiveUI;
	using Solsarel.Core.Reactive;

	public class TopHierarchicalVm : ReactiveObject, IHierarchicalVm {
		/// <summary>
		/// Holds only the wrapped child; nothing in this class adds or removes items after
		/// construction.
		/// </summary>
		private readonly SourceList<IHierarchicalVm> wrappedList_ = new SourceList<IHierarchicalVm>();
		protected readonly IHierarchicalVm wrappedChild_;
		private readonly ReadOnlyObservableCollection<IHierarchicalVm> wrappedListRo_;
		private IHierarchicalVm selectedChild_;

		protected ISchedulerProvider SchedulerProvider { get; }

		public string HierarchicalName => wrappedChild_.HierarchicalName;

		public IHierarchicalVm WrappedChild => wrappedChild_;

		/// <summary>
		/// Returns the wrapped view model itself, not a model behind it.
		/// </summary>
		public object ModelObject => wrappedChild_;

		public ReadOnlyObservableCollection<IHierarchicalVm> Children => wrappedListRo_;

		public IHierarchicalVm SelectedChild {
			get => selectedChild_;
			set => this.RaiseAndSetIfChanged(ref selectedChild_, value);
		}

		public TopHierarchicalVm(
			ISchedulerProvider schedulerProvider,
			IHierarchicalVm wrappedChild) {
			SchedulerProvider = schedulerProvider ?? throw new ArgumentNullException(nameof(schedulerProvider));
			wrappedChild_ = wrappedChild ?? throw new ArgumentNullException(nameof(wrappedChild));
			// Added before Connect, so the first change set already contains the child; the bound
			// collection is filled when the dispatcher delivers that set.
			wrappedList_.Add(wrappedChild_);
			wrappedList_.Connect()
				.ObserveOn(SchedulerProvider.Dispatcher)
				.Bind(out wrappedListRo_, resetThreshold: 25)
				.Subscribe();
			this.WhenAnyValue(x => x.wrappedChild_.HierarchicalName)
				.ObserveOn(SchedulerProvider.Dispatcher)
				.Subscribe((_) => {
					this.RaisePropertyChanged(nameof(HierarchicalName));
				});
		}
	}
}
