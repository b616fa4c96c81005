/*
 * Plain settable data describing one contributed entry: its id, placement, target menu path and
 * title, owning group with its order, the entry's own order, and a factory that builds the entry.
 */
using System;

namespace Solsarel.Core.Menus
{
    public class MenuContribution
    {
        public String Id { get; set; }
        public MenuPlacement Placement { get; set; }

        public String MenuPath { get; set; }

        public String MenuTitle { get; set; }
        public String MenuIconKey { get; set; }

        public String GroupName { get; set; }
        public String GroupTitle { get; set; }
        public String GroupIconKey { get; set; }
        public Int32 GroupOrder { get; set; }

        public Int32 EntryOrder { get; set; }

        public Func<IMenuEntry> CreateEntry { get; set; }
    }
}
