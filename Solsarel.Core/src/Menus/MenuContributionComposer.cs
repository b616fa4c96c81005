/*
 * Merges named sets of menu contributions into a root menu and can take them out again. Applying a
 * set first removes any earlier application with the same id, then adds each contribution in
 * placement, group and entry order: toolbar contributions go into a group directly under the root,
 * others into a group inside a root-level Menu found or created from the first segment of
 * MenuPath. Every added entry is recorded with its target group, whether that group was created
 * here, and any panel state connection, so removal undoes what was added. Groups created by the
 * composer are removed once they become empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Solsarel.Core.Gui;

namespace Solsarel.Core.Menus
{
    public class MenuContributionComposer
    {
        /// <summary>
        /// Keyed by set id ignoring case, so ids that differ only in case replace each other.
        /// </summary>
        private readonly Dictionary<string, List<AppliedContribution>> activeSets_ =
            new Dictionary<string, List<AppliedContribution>>(StringComparer.OrdinalIgnoreCase);
        private readonly MenuGroup rootMenu_;

        /// <summary>
        /// Optional; while it is null, Menu entries get no panel state connection.
        /// </summary>
        public IToolbarMenuPanelStateStore ToolbarPanelStateStore { get; set; }

        public MenuContributionComposer(MenuGroup rootMenu)
        {
            rootMenu_ = rootMenu ?? throw new ArgumentNullException(nameof(rootMenu));
        }

        public void Apply(IEnumerable<MenuContributionSet> contributionSets)
        {
            // A null collection is ignored rather than treated as an error.
            if (contributionSets == null)
            {
                return;
            }

            foreach (MenuContributionSet contributionSet in contributionSets)
            {
                Apply(contributionSet);
            }
        }

        public void Apply(MenuContributionSet contributionSet)
        {
            if (contributionSet == null)
            {
                return;
            }

            // Reapplying a set with the same id replaces its earlier entries instead of
            // duplicating them.
            Remove(contributionSet);

            var applied = new List<AppliedContribution>();
            // OrderBy and ThenBy are stable, so contributions with equal keys keep their order
            // from the set.
            var ordered = contributionSet.Contributions
                .OrderBy(x => x.Placement)
                .ThenBy(x => x.GroupOrder)
                .ThenBy(x => x.EntryOrder);

            foreach (MenuContribution contribution in ordered)
            {
                // Groups are resolved per contribution, so a later contribution reuses a group
                // created by an earlier one in the same set, and that reuse is recorded with
                // GroupCreated false.
                TargetGroup target = GetTargetGroup(contribution);
                System.IDisposable toolbarPanelStateConnection;
                IMenuEntry entry = CreateEntry(contribution, out toolbarPanelStateConnection);
                // MenuGroup.AddMenuItem ignores an entry already in the group, but the entry is
                // still recorded here.
                target.Group.AddMenuItem(entry);
                applied.Add(new AppliedContribution(target, entry, toolbarPanelStateConnection));
            }

            activeSets_[contributionSet.Id] = applied;
        }

        public void Remove(IEnumerable<MenuContributionSet> contributionSets)
        {
            if (contributionSets == null)
            {
                return;
            }

            foreach (MenuContributionSet contributionSet in contributionSets)
            {
                Remove(contributionSet);
            }
        }

        public void Remove(MenuContributionSet contributionSet)
        {
            if (contributionSet == null)
            {
                return;
            }

            if (!activeSets_.TryGetValue(contributionSet.Id, out List<AppliedContribution> applied))
            {
                return;
            }

            // Undoing in reverse removes the entry whose contribution created a group last, after
            // later entries that reused it, so the empty check then sees the group's final state.
            foreach (AppliedContribution item in applied.AsEnumerable().Reverse())
            {
                Remove(item);
            }

            activeSets_.Remove(contributionSet.Id);
        }

        private void Remove(AppliedContribution item)
        {
            item.Target.Group.RemoveMenuItem(item.Entry);
            // The panel state connection is disposed before the entry itself.
            item.ToolbarPanelStateConnection?.Dispose();
            DisposeEntry(item.Entry);

            // Only groups this composer created are removed, and only when no entries remain;
            // groups that already existed stay even when emptied.
            if (item.Target.GroupCreated && !item.Target.Group.GroupEntries.Items.Any())
            {
                // Toolbar groups have no owner menu and sit directly in the root's entries.
                if (item.Target.OwnerMenu != null)
                {
                    item.Target.OwnerMenu.RemoveMenuGroup(item.Target.Group);
                }
                else
                {
                    rootMenu_.RemoveMenuItem(item.Target.Group);
                }
            }
        }

        private TargetGroup GetTargetGroup(MenuContribution contribution)
        {
            if (contribution == null)
            {
                throw new ArgumentNullException(nameof(contribution));
            }

            if (contribution.Placement == MenuPlacement.Toolbar)
            {
                return GetOrCreateToolbarGroup(contribution);
            }

            return GetOrCreateMenuGroup(contribution);
        }

        private TargetGroup GetOrCreateToolbarGroup(MenuContribution contribution)
        {
            string groupName = RequireGroupName(contribution);
            // Only MenuGroup entries directly under the root are searched.
            MenuGroup existing = rootMenu_.GroupEntries.Items.OfType<MenuGroup>()
                .FirstOrDefault(x => NamesMatch(x.GroupName, groupName));
            if (existing != null)
            {
                return new TargetGroup(existing, null, false);
            }

            var group = new MenuGroup(groupName)
            {
                Title = contribution.GroupTitle,
                IconKey = contribution.GroupIconKey
            };
            rootMenu_.AddMenuItem(group);
            return new TargetGroup(group, null, true);
        }

        private TargetGroup GetOrCreateMenuGroup(MenuContribution contribution)
        {
            Menu menu = GetOrCreateMenu(contribution);
            string groupName = RequireGroupName(contribution);
            MenuGroup existing = menu.Groups.Items.FirstOrDefault(x => NamesMatch(x.GroupName, groupName));
            if (existing != null)
            {
                return new TargetGroup(existing, menu, false);
            }

            var group = new MenuGroup(groupName)
            {
                Title = contribution.GroupTitle,
                IconKey = contribution.GroupIconKey
            };
            menu.AddMenuGroup(group);
            return new TargetGroup(group, menu, true);
        }

        private Menu GetOrCreateMenu(MenuContribution contribution)
        {
            string menuName = GetRootMenuName(contribution);
            // A menu matches on either its MenuName or its Title, so the path segment can name an
            // existing menu by its caption.
            Menu existing = rootMenu_.GroupEntries.Items.OfType<Menu>()
                .FirstOrDefault(x => NamesMatch(x.MenuName, menuName) || NamesMatch(x.Title, menuName));
            if (existing != null)
            {
                return existing;
            }

            var menu = new Menu
            {
                MenuName = menuName,
                Title = string.IsNullOrWhiteSpace(contribution.MenuTitle) ? menuName : contribution.MenuTitle,
                IconKey = contribution.MenuIconKey,
                Enabled = true
            };
            rootMenu_.AddMenuItem(menu);
            return menu;
        }

        private IMenuEntry CreateEntry(MenuContribution contribution, out System.IDisposable toolbarPanelStateConnection)
        {
            toolbarPanelStateConnection = null;
            if (contribution.CreateEntry == null)
            {
                throw new InvalidOperationException("Menu contribution '" + contribution.Id + "' does not define an entry factory.");
            }

            IMenuEntry entry = contribution.CreateEntry();
            if (entry == null)
            {
                throw new InvalidOperationException("Menu contribution '" + contribution.Id + "' created a null menu entry.");
            }

            // Only Menu entries take part in panel state; a Menu without a key takes the
            // contribution id, so contribution "file.recent" gives key "file.recent".
            if (entry is Menu menu)
            {
                if (string.IsNullOrWhiteSpace(menu.ToolbarPanelStateKey))
                {
                    menu.ToolbarPanelStateKey = contribution.Id;
                }

                if (!string.IsNullOrWhiteSpace(menu.ToolbarPanelStateKey))
                {
                    // Null when no store is set; removal tolerates a missing connection.
                    toolbarPanelStateConnection = ToolbarPanelStateStore?.Connect(
                        menu.ToolbarPanelStateKey,
                        menu.ToolbarPanelState);
                }
            }

            return entry;
        }

        private static string GetRootMenuName(MenuContribution contribution)
        {
            if (string.IsNullOrWhiteSpace(contribution.MenuPath))
            {
                throw new InvalidOperationException("Menu contribution '" + contribution.Id + "' needs a menu path for main menu placement.");
            }

            // Empty segments are dropped, so "/File//Open" yields "File"; a path made only of
            // slashes has no segment and throws.
            string[] parts = contribution.MenuPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.FirstOrDefault()
                ?? throw new InvalidOperationException("Menu contribution '" + contribution.Id + "' has an invalid menu path.");
        }

        private static string RequireGroupName(MenuContribution contribution)
        {
            if (string.IsNullOrWhiteSpace(contribution.GroupName))
            {
                throw new InvalidOperationException("Menu contribution '" + contribution.Id + "' needs a group name.");
            }

            return contribution.GroupName;
        }

        private static bool NamesMatch(string left, string right)
        {
            // Blank names never match, so unnamed groups or menus are never reused; otherwise the
            // comparison is left to StringExtensions.CompareLowerNoWhitespace.
            return !string.IsNullOrWhiteSpace(left) &&
                StringExtensions.CompareLowerNoWhitespace(left, right);
        }

        private static void DisposeEntry(IMenuEntry entry)
        {
            // Entries that are not IDisposable are only taken out of the menu.
            if (entry is System.IDisposable disposable)
            {
                disposable.Dispose();
            }
        }

        /// <summary>
        /// Where an entry was placed: OwnerMenu is null for toolbar groups, and GroupCreated marks
        /// groups this composer added.
        /// </summary>
        private class TargetGroup
        {
            public MenuGroup Group { get; }
            public Menu OwnerMenu { get; }
            public bool GroupCreated { get; }

            public TargetGroup(MenuGroup group, Menu ownerMenu, bool groupCreated)
            {
                Group = group;
                OwnerMenu = ownerMenu;
                GroupCreated = groupCreated;
            }
        }

        /// <summary>
        /// One applied entry together with everything needed to undo it.
        /// </summary>
        private class AppliedContribution
        {
            public TargetGroup Target { get; }
            public IMenuEntry Entry { get; }
            public System.IDisposable ToolbarPanelStateConnection { get; }

            public AppliedContribution(
                TargetGroup target,
                IMenuEntry entry,
                System.IDisposable toolbarPanelStateConnection)
            {
                Target = target;
                Entry = entry;
                ToolbarPanelStateConnection = toolbarPanelStateConnection;
            }
        }
    }
}
