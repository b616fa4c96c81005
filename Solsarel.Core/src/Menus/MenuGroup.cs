/*
 * Reactive menu group with a name fixed at construction, display properties that raise change
 * notifications, and an observable list of child entries. Direct add and insert ignore entries
 * already present, and remove ignores entries that are absent. AppendMenuEntries and
 * RemoveMenuEntries work on whole entry trees by group name: an incoming group whose name matches
 * one already reachable has its children merged into that group instead of being added beside it,
 * and removal follows the same name lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynamicData;
using ReactiveUI;

namespace Solsarel.Core.Menus
{
    public class MenuGroup : ReactiveObject, IMenuEntry
    {
        private bool enabled_;
        private string title_;
        private string iconKey_;
        private double titleMinWidth_;
        private string tooltip_ = string.Empty;
        private string tooltipDetails_ = string.Empty;
        /// <summary>
        /// Mutable backing list; consumers see it only through the read-only GroupEntries view.
        /// </summary>
        private readonly SourceList<IMenuEntry> groupEntryList_ = new SourceList<IMenuEntry>();

        public MenuGroup(string groupName)
        {
            GroupName = groupName ?? throw new ArgumentNullException(nameof(groupName));
        }
        public bool Enabled 
        { 
            get => enabled_; 
            set => this.RaiseAndSetIfChanged(ref enabled_, value);
        }

        public string Title
        {
            get => title_;
            set => this.RaiseAndSetIfChanged(ref title_, value);
        }

        public string IconKey
        {
            get => iconKey_;
            set => this.RaiseAndSetIfChanged(ref iconKey_, value);
        }

        public double TitleMinWidth
        {
            get => titleMinWidth_;
            set => this.RaiseAndSetIfChanged(ref titleMinWidth_, value);
        }

        public string Tooltip 
        { 
            get => tooltip_; 
            set => this.RaiseAndSetIfChanged(ref tooltip_, value);
        }

        public string TooltipDetails 
        { 
            get =>  tooltipDetails_;
            set => this.RaiseAndSetIfChanged(ref tooltipDetails_, value);
        }

        private IObservableList<IMenuEntry> groupEntries_;

        /// <summary>
        /// The observable view is created on first access and reused afterwards.
        /// </summary>
        public IObservableList<IMenuEntry> GroupEntries => groupEntries_ ?? (groupEntries_ = groupEntryList_.AsObservableList());
        public string GroupName { get; }

        public void InsertMenuItem(int index, IMenuEntry item)
        {
            // Presence is checked by equality, so inserting an entry already in the list does
            // nothing, even at a different index.
            if (groupEntryList_.Items.Contains(item))
            {
                return;
            }

            groupEntryList_.Insert(index, item);
        }

        public void AddMenuItem(IMenuEntry item)
        {
            if (groupEntryList_.Items.Contains(item))
            {
                return;
            }

            groupEntryList_.Add(item);
        }

        public void RemoveMenuItem(IMenuEntry item)
        {
            // Removing an entry that is not in the list does nothing.
            if (groupEntryList_.Items.Contains(item))
            {
                groupEntryList_.Remove(item);
            }
        }

        public void AppendMenuEntries(IEnumerable<IMenuEntry> entries)
        {
            foreach(var entry in entries)
            {
                AppendNestedEntry(entry);
            }
        }

        public void RemoveMenuEntries(IEnumerable<IMenuEntry> entries)
        {
            foreach (var entry in entries)
            {
                var removedEmptyGroup = RemoveNestedEntry(entry);
                if (removedEmptyGroup != null)
                {
                    groupEntryList_.Remove(removedEmptyGroup);
                }
            }
        }

        private void AppendNestedEntry(IMenuEntry entry)
        {
            // Take some basic precautions to prevent duplicates from being added
            // when OpenJD.zip and Jd2Extensions.zip contain the same/similar menu items
            if (entry is MenuGroup mg)
            {
                // The lookup also matches this group itself and groups inside child menus, so the
                // children of an incoming group named like this one are merged into this group.
                var existingGroup = FindGroupByName(mg, groupEntryList_.Items);
                // If no similar group exists -> add.
                if (existingGroup == null)
                {
                    AddMenuItem(mg);
                }
                else
                {
                    // If a similar group exists -> duplicate group
                    // try to add sub-items individually.
                    existingGroup.AppendMenuEntries(mg.GroupEntries.Items);
                }
            }
            else
            {
                // Non-group entries are added only when not already directly in this list; nested
                // lists are not searched.
                if (!groupEntryList_.Items.Contains(entry))
                {
                    AddMenuItem(entry);
                }
            }
        }

        // Returns 'this' if the calling MenuGroup is now empty, otherwise null.
        private MenuGroup RemoveNestedEntry(IMenuEntry entry)
        {
            if (entry is MenuGroup mg)
            {
                // A group present by equality is removed whole; otherwise only its children are
                // removed from the group found by name.
                if (groupEntryList_.Items.Contains(mg))
                {
                    groupEntryList_.Remove(mg);
                    return null;
                }
                else
                {
                    MenuGroup grp = FindGroupByName(mg, groupEntryList_.Items);
                    grp?.RemoveMenuEntries(mg.GroupEntries.Items);
                    return groupEntryList_.Items.Count() == 0 ? this : null; 
                }
            }
            else
            {
                if (groupEntryList_.Items.Contains(entry))
                {
                    RemoveMenuItem(entry);
                }
                return null;
            }
        }

        private MenuGroup FindGroupByName(MenuGroup group, IEnumerable<IMenuEntry> entries)
        {
            // A name matching this group resolves to this group before any child is looked at.
            if (StringExtensions.CompareLowerNoWhitespace(GroupName, group.GroupName))
            {
                return this;
            }

            // Direct child groups are compared by name, and child menus are searched through their
            // Groups; child groups are not searched below their own level.
            foreach (var entry in entries)
            {
                if (entry is MenuGroup mg)
                {
                    if(StringExtensions.CompareLowerNoWhitespace(mg.GroupName, group.GroupName))
                    {
                        return mg;
                    }
                }

                else if(entry is Menu m)
                {
                    var grp = FindGroupByName(group, m.Groups.Items);
                    if (grp != null)
                    {
                        return grp;
                    }
                }
            }

            return null;
        }
    }
}
