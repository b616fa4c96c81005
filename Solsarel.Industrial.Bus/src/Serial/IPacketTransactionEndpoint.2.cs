namespace Solsarel.Industrial.Bus.Serial;

using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Extended packet endpoint that supports request/response transactions with response matching.
/// Intended for half-duplex/shared-bus protocols where one command expects one correlated reply.
/// </summary>
/// <typeparam name="T">Packet payload/model type.</typeparam>
public interface IPacketTransactionEndpoint<T>
{
    /// <summary>
    /// Enqueues and executes a transaction, waiting for a matching response or timeout.
    /// </summary>
    /// <param name="request">Request packet to send.</param>
    /// <param name="timeoutMs">Maximum time in milliseconds to wait for response.</param>
    /// <param name="cancellationToken">Cancellation token for caller-side cancellation.</param>
    /// <param name="callerTag">Optional caller identifier for diagnostics/tracing.</param>
    /// <returns>Transaction response wrapper containing status and payload when valid.</returns>
    Task<PacketResponse<T>> ExecuteTransactionAsync(T request, int timeoutMs, CancellationToken cancellationToken = default, string? callerTag = null);

    /// <summary>
    /// Raised for request/response-relevant bus events (TX/RX and packet status changes).
    /// </summary>
    event EventHandler<BusEventArgs<T>>? BusEvent;

    /// <summary>
    /// Raised when a transaction has been accepted to the queue.
    /// </summary>
    event EventHandler<TransactionQueuedEventArgs<T>>? TransactionQueued;

    /// <summary>
    /// Raised right before a queued transaction starts sending.
    /// </summary>
    event EventHandler<TransactionStartedEventArgs<T>>? TransactionStarted;

    /// <summary>
    /// Raised once with the final outcome of a transaction.
    /// </summary>
    event EventHandler<TransactionCompletedEventArgs<T>>? TransactionCompleted;

    /// <summary>
    /// Raised when endpoint connection state changes.
    /// </summary>
    event EventHandler<bool> ConnectionStatusChanged;

    /// <summary>
    /// Gets a value indicating whether the endpoint is currently connected.
    /// </summary>
    bool Connected { get; }

    /// <summary>
    /// Gets or sets whether wire-buffer data should be captured and appended to bus events.
    /// </summary>
    bool WireBufferEnabled { get; set; }

    /// <summary>
    /// Connects to the underlying transport.
    /// </summary>
    /// <param name="timeoutMs">Connection timeout in milliseconds.</param>
    Task ConnectAsync(int timeoutMs);

    /// <summary>
    /// Disconnects from the underlying transport.
    /// </summary>
    Task DisconnectAsync();
}
