namespace Solsarel.Core.Updates;

/// <summary>
/// Result of a firmware update operation
/// </summary>
public class FirmwareUpdateResult
{
    /// <summary>
    /// Whether the firmware update was successful
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Error message if the update failed
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Path to the firmware file that was used for update
    /// </summary>
    public string? FirmwarePath { get; init; }
}
