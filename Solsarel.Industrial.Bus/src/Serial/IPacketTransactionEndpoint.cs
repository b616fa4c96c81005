/*
 * Request-response layer over a packet link, in which ExecuteTransactionAsync sends a request and
 * awaits a PacketResponse within timeoutMs. Events report transactions being queued, started and
 * completed.
 */
namespace Solsarel.Industrial.Bus.Serial;

public interface IPacketTransactionEndpoint<T>
{
    /// <summary>
    /// Both cancellationToken and callerTag are optional, with cancellationToken defaulting to none
    /// and callerTag defaulting to null.
    /// </summary>
    Task<PacketResponse<T>> ExecuteTransactionAsync(
        T request,
        int timeoutMs,
        CancellationToken cancellationToken = default,
        string? callerTag = null);

    event EventHandler<BusEventArgs<T>> BusEvent;
    event EventHandler<TransactionQueuedEventArgs<T>> TransactionQueued;
    event EventHandler<TransactionStartedEventArgs<T>> TransactionStarted;
    event EventHandler<TransactionCompletedEventArgs<T>> TransactionCompleted;
    event EventHandler<bool> ConnectionStatusChanged;

    bool Connected { get; }
    bool WireBufferEnabled { get; set; }

    Task ConnectAsync(int timeoutMs);
    Task DisconnectAsync();
}
