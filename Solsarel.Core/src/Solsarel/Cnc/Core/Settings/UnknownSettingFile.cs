/*
 * Describes a settings file found on disk that no registered type has loaded yet.
 */
namespace Solsarel.Cnc.Core.Settings
{
    public class UnknownSettingFile
    {
        public string Filepath { get; set; }

        public string Category { get; set; }

        public SettingsType SettingType { get; set; }
    }
}
