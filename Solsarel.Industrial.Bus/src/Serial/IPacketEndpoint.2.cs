namespace Solsarel.Industrial.Bus.Serial;

/// <summary>
/// Generic endpoint abstraction for exchanging packets over a framed serial-style transport.
/// Provides packet send/receive plus connectivity state and optional wire-buffer diagnostics.
/// </summary>
/// <typeparam name="T">Packet payload/model type.</typeparam>
public interface IPacketEndpoint<T>
{
    /// <summary>
    /// Raised when a decoded inbound packet is received.
    /// </summary>
    event EventHandler<PacketWithWireData<T>> PacketReceived;

    /// <summary>
    /// Raised when endpoint connection state changes.
    /// </summary>
    event EventHandler<bool> ConnectionStatusChanged;

    /// <summary>
    /// Gets a value indicating whether the endpoint is currently connected.
    /// </summary>
    bool Connected { get; }

    /// <summary>
    /// Gets or sets whether wire-level raw TX/RX bytes are captured for diagnostics.
    /// </summary>
    bool WireBufferEnabled { get; set; }

    /// <summary>
    /// Sends a structured packet and returns the serialized TX bytes for that packet.
    /// </summary>
    /// <param name="data">Structured packet to send.</param>
    /// <returns>Serialized packet bytes.</returns>
    byte[] Send(T data);

    /// <summary>
    /// Sends an already serialized packet payload.
    /// </summary>
    /// <param name="data">Serialized packet bytes.</param>
    void SendRaw(byte[] data);

    /// <summary>
    /// Returns a copy of current wire-buffer events without clearing them.
    /// </summary>
    byte[] GetWireBufferSnapshot();

    /// <summary>
    /// Returns and clears the current wire-buffer events.
    /// </summary>
    byte[] FlushWireBuffer();

    /// <summary>
    /// Connects to the underlying transport with a timeout.
    /// </summary>
    /// <param name="mstimeout">Timeout in milliseconds.</param>
    Task ConnectAsync(int mstimeout);

    /// <summary>
    /// Disconnects from the underlying transport.
    /// </summary>
    Task DisconnectAsync();
}
