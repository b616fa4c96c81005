namespace Solsarel.Industrial.Bus.Drivers;

/// <summary>
/// Represents a complete CAKE protocol message with associated timeout and caller context.
/// </summary>
public class CakeMessage
{
    /// <summary>
    /// Parses this instance of <see cref="CakeMessage"/> and returns the message type embedded
    /// directly in packet data, ignoring any upstream-specified type. This is, in principle,
    /// the definitive way of determining how to handle a given message, but in practice a lot
    /// of responses simply mirror the request type.
    /// </summary>
    /// <value>
    /// The packet's declared message type.
    /// </value>
    public CakeMessageType MessageType => Data.Length > 1 ? (CakeMessageType)Data[1] : CakeMessageType.None;

    /// <summary>
    /// ID for this message as written by the message author.
    /// </summary>
    public byte PacketId => Data.Length == 0 ? (byte)0 : Data[0];

    /// <summary>
    /// Gets the data for this message, including the packet ID,
    /// the message type, and all relevant message payload data.
    /// </summary>
    public byte[] Data { get; }

    /// <summary>
    /// Maximum amount of time to wait, in milliseconds, for a response to this message be
    /// received.
    /// </summary>
    public int TimeoutMs { get; }

    /// <summary>
    /// Specifies a caller-provided token to include when notifying external callers of events
    /// related to this message. This can be used to, for instance, correlate a number of response
    /// messages to a specific request.
    /// </summary>
    public string? CallerTag { get; }

    public CakeMessage(byte[] data, int timeoutMs, string? callerTag = null)
    {
        // A null array is not rejected here and makes MessageType and PacketId throw.
        Data = data;
        TimeoutMs = timeoutMs;
        CallerTag = callerTag;
    }
}
