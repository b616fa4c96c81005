/*
 * Pairs a value with a fixed display string; both are set once at construction and never change.
 */
namespace Solsarel.Core.Gui
{
    public class DisplayableProxy<T> : IDisplayableValue
    {
        public string DisplayValue { get; }
        public T Value { get; }

        public DisplayableProxy(T value, string displayValue)
        {
            Value = value;
            DisplayValue = displayValue;
        }
    }
}
