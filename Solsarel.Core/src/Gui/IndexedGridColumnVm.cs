namespace Solsarel.Core.Gui
{
    /// <summary>
    /// Metadata about a column in an indexed grid.
    /// </summary>
    public class IndexedGridColumnVm
    {
        /// <summary>
        /// Gets the display header for the column.
        /// </summary>
        public string DisplayHeader { get; }

        /// <summary>
        /// Gets the property name, or <see langword="null"/> if not displayed as a property.
        /// </summary>
        public string PropertyName { get; }

        /// <summary>
        /// Gets the property index, which is >= 0;
        /// </summary>
        public int PropertyIndex { get; }

        /// <summary>
        /// Creates a new instance of the <see cref="IndexedGridColumnVm"/> class.
        /// </summary>
        /// <param name="propertyIndex">The property index.</param>
        /// <param name="propertyName">The property name.</param>
        /// <param name="displayHeader">The display header.</param>
        public IndexedGridColumnVm(int propertyIndex, string propertyName, string displayHeader)
        {
            // The value is stored without checking, so the non-negative rule in the property
            // comment is left to the caller.
            PropertyIndex = propertyIndex;
            // This may be null when the column is not shown as a property.
            PropertyName = propertyName;
            DisplayHeader = displayHeader;
        }
    }
}
