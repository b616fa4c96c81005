using System;

namespace Solsarel.Cnc.Core.Settings
{
    /// <summary>
    /// Keeps settings objects by scope and writes them to per-user or per-machine files.
    /// </summary>
    public interface ISettingsManager
    {
        string PerUserRootPath { get; }
        string PerMachineRootPath { get; }

        void RegisterSettingsObjectType(Type t, string scopeName = null);
        void RegisterSettingsScope(string name);
        bool AddSettingsObject(SettingsObject so, string scopeName = null);
        void RemoveSettingsObject(SettingsObject so, string scopeName = null);
        SettingsObject GetSettingsObject(Type t, string scopeName = null);
        void OnExit();
        bool SaveSetting(SettingsObject so);
        bool SaveSettingAs(SettingsObject so, string filepath);
    }

    /// <summary>
    /// Whether a setting is stored for the user or for the machine.
    /// </summary>
    public enum SettingsType
    {
        PerUser,
        PerMachine
    }

    /// <summary>
    /// When a setting is written: on each change, only when asked, or when the program exits.
    /// </summary>
    public enum SettingPersistanceType
    {
        Automatic,
        Manual,
        OnExit
    }
}
