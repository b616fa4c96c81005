namespace Solsarel.Core.Updates;

/// <summary>
/// Reads and updates the firmware of the connected drive.
/// </summary>
public interface IFirmwareUpdateService
{
    string GetCurrentFirmwareVersion();

    /// <summary>
    /// Completes once the drive can be asked for its firmware.
    /// </summary>
    Task WaitForReadyAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// True when the running firmware is at least the given version.
    /// </summary>
    bool IsFirmwareValid(string minimumVersion);

    bool IsUpdateNeeded(string requiredVersion);

    Task<FirmwareUpdateResult> UpdateFirmwareAsync(
        string firmwareFilePath,
        IProgress<int>? progress = null,
        IProgress<string>? statusMessage = null);
}
