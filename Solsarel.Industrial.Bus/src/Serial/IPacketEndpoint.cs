/*
 * Packet link contract: sends T values or raw bytes, raises PacketReceived with the matching wire
 * data, and can keep a buffer of wire bytes.
 */
namespace Solsarel.Industrial.Bus.Serial;

public interface IPacketEndpoint<T>
{
    event EventHandler<PacketWithWireData<T>> PacketReceived;
    event EventHandler<bool> ConnectionStatusChanged;

    bool Connected { get; }
    bool WireBufferEnabled { get; set; }

    byte[] Send(T data);
    void SendRaw(byte[] data);

    byte[] GetWireBufferSnapshot();
    byte[] FlushWireBuffer();

    Task ConnectAsync(int mstimeout);
    Task DisconnectAsync();
}
