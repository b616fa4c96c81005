/*
 * Plain container for one named scope: its objects keyed by name, the types registered so far, and
 * the files found on disk but not yet loaded. A null name throws.
 */
using System;
using System.Collections.Generic;

namespace Solsarel.Cnc.Core.Settings
{
    public class SettingsScope
    {
        public string Name { get; }

        public Dictionary<string, SettingsObject> Objects { get; } = new Dictionary<string, SettingsObject>();

        public List<Type> RegisteredTypes { get; } = new List<Type>();

        public List<UnknownSettingFile> UnknownFiles { get; } = new List<UnknownSettingFile>();

        public SettingsScope(string name)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
        }
    }
}
