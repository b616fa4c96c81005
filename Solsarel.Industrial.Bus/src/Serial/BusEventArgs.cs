namespace Solsarel.Industrial.Bus.Serial;

/// <summary>
/// Generic event args for any packet received on the bus.
/// Fires for both solicited responses (matched to a transaction)
/// and unsolicited broadcasts (matched to a registered handler).
/// </summary>
public class BusEventArgs<T>(PacketResponse<T> response, bool isUnsolicited = false) : EventArgs
{
    /// <summary>
    /// The received packet response, enriched with timing and classification data.
    /// </summary>
    public PacketResponse<T> Response { get; } = response;

    /// <summary>
    /// True when this packet was not solicited by a request —
    /// i.e., it arrived unprompted and was dispatched to a registered unsolicited handler.
    /// False when it is the response to a request that is tracked within a transaction.
    /// </summary>
    public bool IsUnsolicited { get; } = isUnsolicited;
}
