using System;

namespace Solsarel.Industrial.Bus.Serial
{
    /// <summary>
    /// Event arguments for transaction lifecycle events in endpoint-based architecture.
    /// Tracks request/response pairs at the serial envelope layer (before packet parsing).
    /// </summary>
    /// <typeparam name="T">The type of the protocol-specific packet (e.g., ChecksumPacket)</typeparam>
    public class TransactionStartedEventArgs<T> : EventArgs
    {
        /// <summary>Unique identifier for this transaction.</summary>
        public Guid TransactionId { get; }

        /// <summary>The serialized request payload.</summary>
        public T Request { get; }

        /// <summary>The complete wire data sent (request + any noise/termination bytes).</summary>
        public byte[] RequestWireData { get; }

        /// <summary>Timestamp when the transaction started.</summary>
        public DateTime Timestamp { get; }

        /// <summary>Timeout duration in milliseconds for this transaction.</summary>
        public int TimeoutMs { get; }

        /// <summary>
        /// Optional caller-supplied identifier carried through the dispatch chain.
        /// Supplied by the domain driver and forwarded so that subscribers can associate
        /// this transaction with the driver's own context without shared mutable state.
        /// Null when not set by the caller.
        /// </summary>
        public string? CallerTag { get; }

        /// <summary>
        /// Initializes a new instance of the TransactionStartedEventArgs class.
        /// </summary>
        /// <param name="transactionId">Unique transaction identifier</param>
        /// <param name="request">The protocol-specific request packet (e.g., ChecksumPacket)</param>
        /// <param name="requestWireData">Complete wire bytes that were sent</param>
        /// <param name="timeoutMs">Timeout duration for this transaction</param>
        /// <param name="callerTag">Optional caller context identifier, carried through to event subscribers</param>
        public TransactionStartedEventArgs(
            Guid transactionId,
            T request,
            byte[] requestWireData,
            int timeoutMs,
            string? callerTag = null)
        {
            TransactionId = transactionId;
            Request = request;
            // The array is held as passed, not copied, so later writes to it by the sender show
            // through to subscribers.
            RequestWireData = requestWireData;
            TimeoutMs = timeoutMs;
            // Local clock time taken when these arguments are built, not when the bytes left the
            // port. Local time can jump with clock or daylight-saving changes, which shifts any
            // difference taken from it.
            Timestamp = DateTime.Now;
            CallerTag = callerTag;
        }
    }

    /// <summary>
    /// Event arguments for queued transaction state (waiting to start).
    /// </summary>
    /// <typeparam name="T">The type of the protocol-specific packet</typeparam>
    public class TransactionQueuedEventArgs<T> : EventArgs
    {
        /// <summary>Unique identifier for this transaction.</summary>
        public Guid TransactionId { get; }

        /// <summary>The protocol-specific request payload.</summary>
        public T Request { get; }

        /// <summary>Timeout duration in milliseconds for this transaction.</summary>
        public int TimeoutMs { get; }

        /// <summary>Timestamp when the transaction was queued.</summary>
        public DateTime Timestamp { get; }

        /// <summary>
        /// Optional caller-supplied identifier carried through the dispatch chain.
        /// Null when not set by the caller.
        /// </summary>
        public string? CallerTag { get; }

        /// <summary>
        /// Initializes a new instance of the TransactionQueuedEventArgs class.
        /// </summary>
        /// <param name="transactionId">Unique transaction identifier</param>
        /// <param name="request">The protocol-specific request</param>
        /// <param name="timeoutMs">Timeout duration</param>
        /// <param name="callerTag">Optional caller context identifier</param>
        public TransactionQueuedEventArgs(
            Guid transactionId,
            T request,
            int timeoutMs,
            string? callerTag = null)
        {
            TransactionId = transactionId;
            Request = request;
            TimeoutMs = timeoutMs;
            // Marks when these arguments are built. Like the started event's Timestamp it comes
            // from DateTime.Now, so the two can be subtracted to get the queue wait.
            Timestamp = DateTime.Now;
            CallerTag = callerTag;
        }
    }

    /// <summary>
    /// Event arguments for transaction completion (success or failure).
    /// Captures the full request/response pair with timing information.
    /// </summary>
    /// <typeparam name="T">The type of the protocol-specific packet</typeparam>
    public class TransactionCompletedEventArgs<T> : EventArgs
    {
        /// <summary>Unique identifier for this transaction.</summary>
        public Guid TransactionId { get; }

        /// <summary>The protocol-specific request that was sent.</summary>
        public T Request { get; }

        /// <summary>The complete wire bytes that were sent for the request.</summary>
        public byte[] RequestWireData { get; }

        /// <summary>
        /// The response result for this transaction.
        /// Contains either the response packet, a timeout error, or a checksum error,
        /// together with the complete raw response bytes.
        /// </summary>
        public PacketResponse<T> Response { get; }

        /// <summary>Timeout threshold that was configured for this transaction.</summary>
        public int TimeoutMs { get; }

        /// <summary>
        /// Total number of send/receive attempts made before this transaction reached
        /// its terminal state. A value of 1 means no retries were needed.
        /// </summary>
        public int AttemptCount { get; }

        /// <summary>Timestamp when the transaction started.</summary>
        public DateTime StartTime { get; }

        /// <summary>Timestamp when the transaction completed.</summary>
        public DateTime EndTime { get; }

        /// <summary>
        /// Gets the duration of the transaction.
        /// </summary>
        public TimeSpan Duration => EndTime - StartTime;

        /// <summary>
        /// Optional caller-supplied identifier carried through the dispatch chain.
        /// Null when not set by the caller.
        /// </summary>
        public string? CallerTag { get; }

        /// <summary>
        /// Initializes a new instance of the TransactionCompletedEventArgs class.
        /// </summary>
        /// <param name="transactionId">Unique transaction identifier</param>
        /// <param name="request">The protocol-specific request</param>
        /// <param name="requestWireData">Complete wire bytes that were sent</param>
        /// <param name="response">The response result</param>
        /// <param name="timeoutMs">Configured timeout threshold</param>
        /// <param name="attemptCount">Total send/receive attempts before reaching the terminal state (1 = no retries)</param>
        /// <param name="startTime">When the transaction started</param>
        /// <param name="callerTag">Optional caller context identifier</param>
        public TransactionCompletedEventArgs(
            Guid transactionId,
            T request,
            byte[] requestWireData,
            PacketResponse<T> response,
            int timeoutMs,
            int attemptCount,
            DateTime startTime,
            string? callerTag = null)
        {
            TransactionId = transactionId;
            Request = request;
            // Held as passed, not copied, like RequestWireData in the started event.
            RequestWireData = requestWireData;
            Response = response;
            TimeoutMs = timeoutMs;
            // 1 means the first attempt reached the terminal state. The value is stored without
            // any range check.
            AttemptCount = attemptCount;
            // StartTime must come from DateTime.Now, like the started event's Timestamp, for
            // Duration to make sense. A DateTime.UtcNow value would offset Duration by the local
            // UTC offset.
            StartTime = startTime;
            // EndTime is taken here, so Duration runs until these arguments are built. If they are
            // built 250 ms after startTime, Duration is 250 ms.
            EndTime = DateTime.Now;
            CallerTag = callerTag;
        }
    }

    /// <summary>
    /// Event arguments for pass-through events from wrapped packet bus.
    /// Delegates to the inner packet bus events without transformation.
    /// </summary>
    /// <typeparam name="T">The type of the protocol-specific packet</typeparam>
    public class BusEventArgs<T> : EventArgs
    {
        /// <summary>
        /// The response result from the packet bus.
        /// Success contains the packet and raw bytes; failure contains the error type
        /// and the bytes received before the failure.
        /// </summary>
        public PacketResponse<T> Response { get; }

        /// <summary>
        /// Indicates whether this event represents an unsolicited packet.
        /// </summary>
        public bool IsUnsolicited { get; }

        /// <summary>
        /// Initializes a new instance of the BusEventArgs class.
        /// </summary>
        /// <param name="response">The packet response result</param>
        /// <param name="isUnsolicited">True if this is an unsolicited packet</param>
        public BusEventArgs(PacketResponse<T> response, bool isUnsolicited = false)
        {
            Response = response;
            // Defaults to false, so replies to a request need not pass it.
            IsUnsolicited = isUnsolicited;
        }
    }
}
