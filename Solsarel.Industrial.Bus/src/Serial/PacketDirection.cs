/*
 * Packet direction on the link, either transmit or receive.
 */
namespace Solsarel.Industrial.Bus.Serial;

public enum PacketDirection
{
    Transmit,
    Receive,
}
