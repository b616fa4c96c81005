namespace Solsarel.Industrial.Bus.Serial;

/// <summary>
/// Describes transaction queue lifecycle status for packet command execution.
/// </summary>
public enum TransactionStatus
{
    /// <summary>
    /// Retrying is an intermediate state, while Success, Timeout, QueueTimeout, ChecksumError and
    /// Cancelled are final outcomes.
    /// </summary>
    Pending,
    Success,
    Timeout,
    QueueTimeout,
    ChecksumError,
    Cancelled,
    Retrying
}

/// <summary>
/// Response status returned by packet transaction execution.
/// </summary>
public enum PacketResponseStatus
{
    /// <summary>
    /// Valid is the only status that carries a usable payload.
    /// </summary>
    Valid,
    ChecksumFailed,
    Invalid,
    Timeout,
    QueueTimeout
}

/// <summary>
/// Low-level packet parser/status categories.
/// </summary>
public enum PacketStatus
{
    /// <summary>
    /// Success is the zero value, so a default PacketStatus reads as Success.
    /// </summary>
    Success,
    ChecksumError,
    Timeout,
    MalformedStart,
    MalformedEnd,
    ResponseMismatch,
    UnexpectedData,
    Cancelled
}

/// <summary>
/// Data direction for packet buffers and bus telemetry.
/// </summary>
public enum PacketDirection
{
    Transmit,
    Receive
}

/// <summary>
/// Generic packet category enum used by higher-level serial packet components.
/// </summary>
public enum PacketType
{
    Unknown,
    ReadObject,
    WriteObject,
    ReadProcessData,
    FirmwareOperation,
    Other
}
