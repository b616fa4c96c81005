using Solsarel.Industrial.Bus.Drivers;

namespace Solsarel.M50.Desktop.Drivers;

/// <summary>
/// Firmware identity captured from one driver status-word read.
/// </summary>
internal readonly record struct Cs9010FirmwareState(
    uint FirmwareVersion,
    StatusWordBits StatusWord)
{
    public bool IsBankTwo => StatusWord.HasFlag(StatusWordBits.ApplicationActiveFlashBank);

    public bool HasValidApplicationCrc =>
        StatusWord.HasFlag(StatusWordBits.ApplicationCrcOkay);
}

/// <summary>
/// Verifies controller-side transfer evidence using one complete status-word sample.
/// </summary>
internal static class Cs9010FirmwareStateVerification
{
    /// <summary>
    /// Returns true only when the controller has left the original state and now
    /// reports a valid application image that is distinct from that initial state.
    /// </summary>
    public static bool IsInstalledState(
        Cs9010FirmwareState initial,
        Cs9010FirmwareState candidate)
    {
        // Either a bank switch or a version change counts as installed, but only with a valid CRC.
        // Reflashing the same version into the same bank matches the initial state and returns
        // false.
        return candidate.HasValidApplicationCrc &&
            (candidate.IsBankTwo != initial.IsBankTwo ||
                candidate.FirmwareVersion != initial.FirmwareVersion);
    }

    /// <summary>
    /// Confirms that a later controller sample is the same installed identity.
    /// </summary>
    public static bool IsStableAfterPowerCycle(
        Cs9010FirmwareState installed,
        Cs9010FirmwareState candidate)
    {
        // Bank and version must both match exactly, so returning to the other bank fails even with
        // a valid CRC.
        return candidate.HasValidApplicationCrc &&
            candidate.IsBankTwo == installed.IsBankTwo &&
            candidate.FirmwareVersion == installed.FirmwareVersion;
    }
}
