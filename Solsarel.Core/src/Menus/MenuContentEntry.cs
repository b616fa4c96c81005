/*
 * Represents a menu entry that carries an arbitrary content view model and an optional view
 * contract string instead of a command. Alongside these it has the same notifying title, icon,
 * width, tooltip and enabled properties as the other menu entries.
 */
using System;
using ReactiveUI;

namespace Solsarel.Core.Menus
{
    public class MenuContentEntry : ReactiveObject, IMenuEntry
    {
        /// <summary>
        /// Starts true, unlike Menu, so a new content entry is enabled without further setup.
        /// </summary>
        private Boolean enabled_ = true;
        private String title_;
        private String iconKey_;
        private Double titleMinWidth_;
        private String tooltip_ = String.Empty;
        private String tooltipDetails_ = String.Empty;

        object contentVm_;
        String contentViewContract_;

        public MenuContentEntry(Object contentVm)
        {
            // Assigned through the property, so the value passes through RaiseAndSetIfChanged;
            // null is accepted.
            ContentVm = contentVm;
        }

        public Boolean Enabled
        {
            get { return enabled_; }
            set { this.RaiseAndSetIfChanged(ref enabled_, value); }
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
        

        /// <summary>
        /// Typed as Object, so any view model can be hosted; nothing here checks its type.
        /// </summary>
        public Object ContentVm
        {
            get { return contentVm_; }
            set { this.RaiseAndSetIfChanged(ref contentVm_, value); }
        }
        /// <summary>
        /// Starts null, and the constructor sets only ContentVm, so this stays null unless
        /// assigned.
        /// </summary>
        public String ContentViewContract
        {
            get { return contentViewContract_; }
            set { this.RaiseAndSetIfChanged(ref contentViewContract_, value); }
        }
    }
}
