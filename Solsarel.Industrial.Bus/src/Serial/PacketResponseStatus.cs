/*
 * Response outcomes, with Valid as 0 and four other kinds after it.
 */
namespace Solsarel.Industrial.Bus.Serial;

public enum PacketResponseStatus
{
    Valid,
    ChecksumFailed,
    Invalid,
    Timeout,
    QueueTimeout,
}
