/*
 * Base class for objects kept by the settings manager, carrying reactive metadata such as name,
 * category, storage type and persistence mode. Every base property is marked JsonIgnore, so only
 * the members added by derived classes reach the serialized text. The manager sets Scope when the
 * object is added. BeginUpdate and EndUpdate let a caller batch several changes without an
 * automatic save for each one.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using ReactiveUI;

namespace Solsarel.Cnc.Core.Settings
{
    [JsonObject]
    public abstract class SettingsObject : ReactiveObject
    {
        [JsonIgnore]
        public SettingsScope Scope { get; internal set; }

        private int version_ = 1;

        [JsonIgnore]
        public int Version
        {
            get => version_;
            set => this.RaiseAndSetIfChanged(ref version_, value);
        }

        private const string DEFAULT_DISPLAY_NAME = "";

        private string name_ = DEFAULT_DISPLAY_NAME;

        [JsonIgnore]
        public string Name
        {
            get => name_;
            set => this.RaiseAndSetIfChanged(ref name_, value);
        }

        private string subRootDirectory_ = DEFAULT_DISPLAY_NAME;

        [JsonIgnore]
        public string SubRootDirectory
        {
            get => subRootDirectory_;
            set => this.RaiseAndSetIfChanged(ref subRootDirectory_, value);
        }

        private string category_ = DEFAULT_DISPLAY_NAME;

        [JsonIgnore]
        public string Category
        {
            get => category_;
            set => this.RaiseAndSetIfChanged(ref category_, value);
        }

        private SettingsType type_;

        [JsonIgnore]
        public SettingsType Type
        {
            get => type_;
            set => this.RaiseAndSetIfChanged(ref type_, value);
        }

        /// <summary>
        /// Holds the mode that was in force before BeginUpdate, so that EndUpdate can restore it.
        /// </summary>
        private SettingPersistanceType savedPersistanceType_ = SettingPersistanceType.OnExit;
        private SettingPersistanceType persistanceType_ = SettingPersistanceType.OnExit;

        [JsonIgnore]
        public SettingPersistanceType PersistanceType
        {
            get => persistanceType_;
            set => this.RaiseAndSetIfChanged(ref persistanceType_, value);
        }

        private string displayName_ = DEFAULT_DISPLAY_NAME;

        [DefaultValue(DEFAULT_DISPLAY_NAME)]
        [JsonIgnore]
        public string DisplayName
        {
            get => displayName_;
            set => this.RaiseAndSetIfChanged(ref displayName_, value);
        }

        public event EventHandler SaveRequested;

        protected void OnSaveRequested()
        {
            // Passes null event args; the manager saves on this event whatever the persistence
            // mode is.
            SaveRequested?.Invoke(this, null);
        }

        private bool inUpdate_ = false;

        /// <summary>
        /// Switches to Manual through the field without raising a change notification, so property
        /// changes during the update cause no automatic saves. A second call before EndUpdate does
        /// nothing, because nesting is not counted.
        /// </summary>
        public void BeginUpdate()
        {
            if (!inUpdate_)
            {
                inUpdate_ = true;
                savedPersistanceType_ = persistanceType_;
                persistanceType_ = SettingPersistanceType.Manual;
            }
        }

        public void EndUpdate()
        {
            if (inUpdate_)
            {
                inUpdate_ = false;
                if (savedPersistanceType_ == SettingPersistanceType.Automatic)
                {
                    // Going through the setter raises PropertyChanged, which makes the manager
                    // save once with all the batched changes.
                    PersistanceType = SettingPersistanceType.Automatic;
                }
                else
                {
                    // Any other mode is restored silently, so no save follows.
                    persistanceType_ = savedPersistanceType_;
                }
            }
        }
    }
}
