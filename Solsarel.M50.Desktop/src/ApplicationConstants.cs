/*
 * Holds shared string names for the desktop app: keys for the folders and files under the root
 * data folder, a marker text for the root path, the workspace names used for navigation, and the
 * tube file extensions. Comments above the keys show where each one sits in the data folder
 * layout.
 */
namespace Solsarel.M50.Desktop;

public static class ApplicationConstants
{
    // ROOT/data
    public const string RootDataDirectoryKey = "data";

    // ROOT/data/machine
    public const string MachineDataDirectoryKey = "machine";

    // ROOT/data/backup-to-restore
    public const string RootDataDirectoryBackupRestoreKey = "backup-to-restore";

    // ROOT/data/programs
    public const string ProgramDataDirectoryKey = "programs";
    /// <summary>
    /// Marker text for the root folder within path strings, as opposed to a key for a folder or
    /// file.
    /// </summary>
    public const string RootPathToken = "${ROOT}";

    // ROOT/data/shaders-gl
    public const string OpenGlShaderDirectoryKey = "shaders-gl";

    /// <summary>
    /// Key for the OpenGL ES shader folder, kept apart from the desktop OpenGL shader key above.
    /// </summary>
    public const string OpenGlEsShaderDirectoryKey = "shaders-gles";

    // ROOT/data/firmware
    public const string PlcFirmwareDirectoryKey = "firmware";

    /// <summary>
    /// Key for the application settings file.
    /// </summary>
    public const string ApplicationSettingsFileKey = "appsettings";

    // ROOT/data/db
    public const string DbFileKey = "db";

    // ROOT/data/manual
    public const string ManualProgramDataKey = "manual_bend_prog";

    // ROOT/data/oss.md
    public const string OpenSourceLicenseFileKey = "oss-license-file";

    /// <summary>
    /// Key for the file that holds the PLC power state.
    /// </summary>
    public const string PlcPowerStateFileKey = "plc-power-state";

    /// <summary>
    /// Names of the workspaces, one per screen that can be navigated to.
    /// </summary>
    public const string SingleBendWorkspaceUrl = "single";
    public const string PartWorkspaceUrl = "part";
    public const string SettingsWorkspaceUrl = "settings";
    public const string DiagnosticsWorkspaceUrl = "diagnostics";
    public const string TestingWorkspaceUrl = "testing";
    public const string LibraryWorkspaceUrl = "library";
    public const string ShutdownWorkspaceUrl = "shutdown";
    public const string CalculatorWorkspaceUrl = "calculator";
    public const string ClockWorkspaceUrl = "clock";

    /// <summary>
    /// Holds a single extension, compared with its leading dot.
    /// </summary>
    public static string[] TubeFileExtensions = new[] { ".jd2bnd" };
}
