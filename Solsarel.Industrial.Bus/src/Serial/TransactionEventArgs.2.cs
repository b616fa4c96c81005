namespace Solsarel.Industrial.Bus.Serial;

/// <summary>
/// Event args fired when a transaction starts loop execution.
/// </summary>
public class TransactionStartedEventArgs<T>(
    Guid transactionId,
    T request,
    byte[] requestWireData,
    int timeoutMs,
    string? callerTag = null) : EventArgs
{
    public Guid TransactionId { get; } = transactionId;
    public T Request { get; } = request;
    public byte[] RequestWireData { get; } = requestWireData;
    public int TimeoutMs { get; } = timeoutMs;
    /// <summary>
    /// Local time taken when the args object is built, not when the transaction actually began.
    /// </summary>
    public DateTime Timestamp { get; } = DateTime.Now;
    public string? CallerTag { get; } = callerTag;
}

/// <summary>
/// Event args fired when a transaction is added to the queue.
/// </summary>
public class TransactionQueuedEventArgs<T>(Guid transactionId, T request, int timeoutMs, string? callerTag = null) : EventArgs
{
    public Guid TransactionId { get; } = transactionId;
    public T Request { get; } = request;
    public int TimeoutMs { get; } = timeoutMs;
    /// <summary>
    /// Queue time as local clock at construction.
    /// </summary>
    public DateTime Timestamp { get; } = DateTime.Now;
    public string? CallerTag { get; } = callerTag;
}

/// <summary>
/// Event args fired when a transaction completes (success or failure).
/// </summary>
public class TransactionCompletedEventArgs<T>(
    Guid transactionId,
    T request,
    byte[] requestWireData,
    PacketResponse<T> response,
    int timeoutMs,
    int attemptCount,
    DateTime startTime,
    string? callerTag = null) : EventArgs
{
    public Guid TransactionId { get; } = transactionId;
    public T Request { get; } = request;
    public byte[] RequestWireData { get; } = requestWireData;
    public PacketResponse<T> Response { get; } = response;
    public int TimeoutMs { get; } = timeoutMs;
    public int AttemptCount { get; } = attemptCount;
    public DateTime StartTime { get; } = startTime;
    /// <summary>
    /// EndTime is taken at construction while StartTime comes from the caller, so Duration also
    /// includes any gap between completion and building these args.
    /// </summary>
    public DateTime EndTime { get; } = DateTime.Now;
    /// <summary>
    /// Local-time subtraction, so a daylight-saving change during a transaction skews Duration by
    /// the offset.
    /// </summary>
    public TimeSpan Duration => EndTime - StartTime;
    public string? CallerTag { get; } = callerTag;
}
