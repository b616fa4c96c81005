using System;

namespace Solsarel.Core.Gui
{
    /// <summary>
    /// An attribute for use in grid controls that display resources.
    /// </summary>
    public class GridBindingAttribute : Attribute
    {
        /// <summary>
        /// Gets the header.
        /// </summary>
        public string Header { get; }

        /// <summary>
        /// Gets the binding path.
        /// </summary>
        public string BindingPath { get; }

        /// <summary>
        /// Gets a value indicating whether the control is read only.
        /// </summary>
        public bool IsReadOnly { get; }

        /// <summary>
        /// Gets the column type.
        /// </summary>
        public GridBindingColumnType ColumnType { get; }

        /// <summary>
        /// Gets the items source path.
        /// </summary>
        public string ItemsSourcePath { get; }

        /// <summary>
        /// Creates a new instance of the <see cref="GridBindingAttribute"/> class
        /// </summary>
        /// <param name="header">The header.</param>
        /// <param name="bindingName">The binding name.</param>
        /// <param name="isReadOnly">Determines if it is a read-only control.</param>
        /// <param name="columnType">The column type.</param>
        /// <param name="itemsSourcePath">The items source path.</param>
        public GridBindingAttribute(string header, string bindingName, bool isReadOnly = false, GridBindingColumnType columnType = GridBindingColumnType.Text, string? itemsSourcePath = null)
        {
            // No argument is checked, so a null header or binding name is stored as given and
            // reaches the grid as is.
            Header = header;
            BindingPath = bindingName;
            IsReadOnly = isReadOnly;
            ColumnType = columnType;
            // Left null for columns that take no items source; only the column type decides
            // whether this path is read.
            ItemsSourcePath = itemsSourcePath;
        }
    }
}
