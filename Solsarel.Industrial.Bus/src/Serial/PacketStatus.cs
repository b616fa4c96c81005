/*
 * Per-packet result codes, with Success as 0, the default value.
 */
namespace Solsarel.Industrial.Bus.Serial;

public enum PacketStatus
{
    Success,
    ChecksumError,
    Timeout,
    MalformedStart,
    MalformedEnd,
    ResponseMismatch,
    UnexpectedData,
    Cancelled,
}
