/*
 * Named batch of menu contributions: the id must be non-blank, and the contributions are copied
 * into a list at construction, so later changes to the source sequence are not seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Solsarel.Core.Menus
{
    public class MenuContributionSet
    {
        public string Id { get; }
        public IReadOnlyList<MenuContribution> Contributions { get; }

        public MenuContributionSet(string id, IEnumerable<MenuContribution> contributions)
        {
            Id = string.IsNullOrWhiteSpace(id)
                ? throw new ArgumentException("Contribution set id is required.", nameof(id))
                : id;
            Contributions = (contributions ?? throw new ArgumentNullException(nameof(contributions))).ToList();
        }
    }
}
