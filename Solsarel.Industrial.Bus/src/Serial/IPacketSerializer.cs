/*
 * Turns a T into bytes and reassembles received byte chunks into zero or more packets, optionally
 * paired with their wire bytes.
 */
namespace Solsarel.Industrial.Bus.Serial;

public interface IPacketSerializer<T>
{
    bool WireBufferEnabled { get; set; }

    byte[] Serialize(T data);

    List<T> AppendReceived(byte[] data);
    List<(T Packet, byte[] Wire)> AppendReceivedWithWireData(byte[] data);

    byte[] GetWireBufferSnapshot();
    byte[] FlushWireBuffer();
}
