/*
 * Gathers the fixed strings the desktop app shares: keys for its data directories and files, a
 * token for the root path, route names for each workspace, and the file extensions treated as tube
 * files.
 */
namespace Solsarel.M50.Desktop;

public static class ApplicationConstants
{
    public const string RootDataDirectoryKey = "data";

    public const string RootDataDirectoryBackupRestoreKey = "backup-to-restore";

    public const string MachineDataDirectoryKey = "machine";

    public const string ProgramDataDirectoryKey = "programs";
    
    /// <summary>
    /// Placeholder text that stands for the root directory inside a path string.
    /// </summary>
    public const string RootPathToken = "${ROOT}";

    public const string OpenGlShaderDirectoryKey = "shaders-gl";

    public const string OpenGlEsShaderDirectoryKey = "shaders-gles";

    public const string PlcFirmwareDirectoryKey = "firmware";

    public const string ApplicationSettingsFileKey = "appsettings";

    public const string DbFileKey = "db";

    public const string ManualProgramDataKey = "manual_bend_prog";

    public const string OpenSourceLicenseFileKey = "oss-license-file";

    public const string PlcPowerStateFileKey = "plc-power-state";

    public const string SingleBendWorkspaceUrl = "single";

    public const string PartWorkspaceUrl = "part";

    public const string SettingsWorkspaceUrl = "settings";

    public const string DiagnosticsWorkspaceUrl = "diagnostics";

    public const string TestingWorkspaceUrl = "testing";

    public const string LibraryWorkspaceUrl = "library";

    public const string ShutdownWorkspaceUrl = "shutdown";

    public const string CalculatorWorkspaceUrl = "calculator";

    /// <summary>
    /// Arrays can't be const, so this is a static field. Every caller shares this one array, and
    /// its contents can be changed at run time.
    /// </summary>
    public static string[] TubeFileExtensions = [".jd2bnd"];
}
