/*
 * Bindable holder for a title, a value of type T and a read-only flag. Each raises a change
 * notification only when set to a different value, and the activator lets views activate it.
 */
namespace Solsarel.Core.Gui {

	using ReactiveUI;

	public class TitledValueVm<T> :
	ReactiveObject, IActivatableViewModel {
		private string title_ = null;
		private T value_ = default(T);
		private bool isReadonly_ = false;

		public string Title {
			get => title_;
			set => this.RaiseAndSetIfChanged(ref title_, value);
		}

		public T Value {
			get => value_;
			set => this.RaiseAndSetIfChanged(ref value_, value);
		}

		public bool IsReadonly {
			get => isReadonly_;
			set => this.RaiseAndSetIfChanged(ref isReadonly_, value);
		}

		public ViewModelActivator Activator { get; } = new ViewModelActivator();
	}
}
