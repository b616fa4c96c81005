/*
 * Holds a reactive top-level menu. Its display state (title, icon, tooltip, width, enabled,
 * framing) lives in fields whose setters raise change notifications through RaiseAndSetIfChanged.
 * Its contents are an editable list of MenuGroup objects that outside code sees only as a
 * read-only observable view. Callers change the groups through AddMenuGroup and RemoveMenuGroup,
 * while views observe Groups and the notifying properties.
 */
using System;
using System.Collections.Generic;
using Solsarel.Core.Gui;
using ReactiveUI;
using DynamicData;

namespace Solsarel.Core.Menus
{
    public class Menu : ReactiveObject, IMenuEntry
    {
        /// <summary>
        /// Starts false, so a new Menu is disabled until Enabled is set.
        /// </summary>
        private Boolean enabled_;
        private String menuName_;
        private String title_;
        private String iconKey_;
        private Double titleMinWidth_;
        private Boolean frameTitle_;

        public Boolean Enabled
        {
            get { return enabled_; }
            set { this.RaiseAndSetIfChanged(ref enabled_, value); }
        }
        /// <summary>
        /// String that will be used by IMainMenus to unambiguously reference this menu.  Should not be localized. 
        /// Helpful for development and searches but should never appear on screen!
        /// eg: "FILE", "EDIT", "HELP" etc.
        /// </summary>
        public String MenuName
        {
            get { return menuName_; }
            set { this.RaiseAndSetIfChanged(ref menuName_, value); }
        }
        public String Title
        {
            get { return title_; }
            set { this.RaiseAndSetIfChanged(ref title_, value); }
        }
        /// <summary>
        /// A key used to lookup an icon from a registry service
        /// </summary>
        public String IconKey
        {
            get { return iconKey_; }
            set { this.RaiseAndSetIfChanged(ref iconKey_, value); }
        }
        public Double TitleMinWidth
        {
            get { return titleMinWidth_; }
            set { this.RaiseAndSetIfChanged(ref titleMinWidth_, value); }
        }
        public Boolean FrameTitle
        {
            get { return frameTitle_; }
            set { this.RaiseAndSetIfChanged(ref frameTitle_, value); }
        }
        private String tooltip_ = String.Empty;
        private String tooltipDetails_ = String.Empty;
        private String toolbarPanelStateKey_ = String.Empty;

        /// <summary>
        /// Created once per menu and never replaced, because the property is get-only; only the
        /// object's own state can change.
        /// </summary>
        public ToolbarMenuPanelStateVm ToolbarPanelState { get; } = new ToolbarMenuPanelStateVm();

        public String Tooltip
        {
            get { return tooltip_; }
            set { this.RaiseAndSetIfChanged(ref tooltip_, value); }
        }
        public String TooltipDetails
        {
            get { return tooltipDetails_; }
            set { this.RaiseAndSetIfChanged(ref tooltipDetails_, value); }
        }
        public String ToolbarPanelStateKey
        {
            get { return toolbarPanelStateKey_; }
            set { this.RaiseAndSetIfChanged(ref toolbarPanelStateKey_, value); }
        }

        /// <summary>
        /// Mutable backing list. Only the two methods below change it, so outside code sees its
        /// changes only through Groups.
        /// </summary>
        private SourceList<MenuGroup> groups_ = new SourceList<MenuGroup>();

        private IObservableList<MenuGroup> groupsRo_;

        /// <summary>
        /// Builds the read-only view on first access and caches it, so every caller gets the same
        /// instance, and that instance reflects later adds and removes.
        /// </summary>
        public IObservableList<MenuGroup> Groups => groupsRo_ ?? (groupsRo_ = groups_.AsObservableList());

        public void AddMenuGroup(MenuGroup group)
        {
            // A group already present, by the list's Contains check, is ignored, so adding the
            // same group twice leaves one entry.
            if (groups_.Items.Contains(group)) return;

            groups_.Add(group);
        }

        public void RemoveMenuGroup(MenuGroup group)
        {
            // Removing a group that is not in the list does nothing.
            if (groups_.Items.Contains(group))
                groups_.Remove(group);
        }
    }
}
