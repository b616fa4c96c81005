namespace Solsarel.Industrial.Bus.Serial;

/// <summary>
/// Serializer abstraction for framed packet protocols.
/// Converts typed packets to wire bytes and reconstructs typed packets from raw byte streams.
/// </summary>
/// <typeparam name="T">Packet type handled by the serializer.</typeparam>
public interface IPacketSerializer<T>
{
    /// <summary>
    /// Gets or sets whether wire-level TX/RX capture is enabled for diagnostics.
    /// </summary>
    bool WireBufferEnabled { get; set; }

    /// <summary>
    /// Serializes a typed packet into wire bytes.
    /// </summary>
    /// <param name="data">Packet model to serialize.</param>
    /// <returns>Serialized packet bytes including framing and checksum.</returns>
    byte[] Serialize(T data);

    /// <summary>
    /// Parses a received byte chunk and returns fully decoded packets found in the chunk.
    /// </summary>
    /// <param name="data">Raw received bytes (possibly contains partial/multiple packets).</param>
    /// <returns>Decoded packets contained in the input chunk.</returns>
    List<T> AppendReceived(byte[] data);

    /// <summary>
    /// Parses received bytes and returns decoded packets together with the exact wire bytes
    /// that produced each packet.
    /// </summary>
    /// <param name="data">Raw received bytes (possibly contains partial/multiple packets).</param>
    /// <returns>Decoded packets paired with source wire-byte segments.</returns>
    List<(T Packet, byte[] WireData)> AppendReceivedWithWireData(byte[] data);

    /// <summary>
    /// Returns a snapshot copy of the current wire buffer without clearing it.
    /// </summary>
    byte[] GetWireBufferSnapshot();

    /// <summary>
    /// Returns the current wire buffer and clears it.
    /// </summary>
    byte[] FlushWireBuffer();
}
