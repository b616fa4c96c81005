using System;
using System.Collections.ObjectModel;

namespace Solsarel.Core.Gui
{
    /// <summary>
    /// A node of a view model tree, with its children and the one selected among them.
    /// </summary>
    public interface IHierarchicalVm
    {
        string HierarchicalName { get; }
        ReadOnlyObservableCollection<IHierarchicalVm> Children { get; }
        IHierarchicalVm SelectedChild { get; set; }
        object ModelObject { get; }
    }

    /// <summary>
    /// A value with the text that shows it.
    /// </summary>
    public interface IDisplayableValue
    {
        string DisplayValue { get; }
    }

    public interface INumericTextBox
    {
        bool Focused { get; set; }
        bool IsReadonly { get; set; }
    }

    /// <summary>
    /// An editor shown only while its check box, HasEditableVm, is ticked.
    /// </summary>
    public interface IOptionalEditableVm
    {
        object EditableVmObject { get; }
        TitledValueVm<bool> HasEditableVm { get; }
    }

    public interface IToolbarMenuPanelStateStore
    {
        /// <summary>
        /// Loads the stored state under the key into the panel state and keeps storing its changes
        /// until the returned connection is disposed.
        /// </summary>
        IDisposable Connect(string key, ToolbarMenuPanelStateVm state);
    }

    /// <summary>
    /// Where a menu is shown: in the toolbar, or as a popup opened from it.
    /// </summary>
    public enum MenuPresentationContext
    {
        Toolbar,
        Popup
    }

    public enum GridBindingColumnType
    {
        Text
    }
}
