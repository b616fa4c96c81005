/*
 * Immutable pair of a display title and a value of any type, both set once in the constructor.
 */
namespace Solsarel.Core.Gui {

	public class TitledProperty<TValue> {

		public string Title { get; }

		public TValue Value { get; }

		public TitledProperty(
			string title,
			TValue value) {
			Title = title;
			Value = value;
		}
	}
}
