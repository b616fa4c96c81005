namespace Solsarel.Industrial.Bus.Serial;

/// <summary>
/// Pending is 0; new values appended at the end keep the existing numbers.
/// </summary>
public enum TransactionStatus
{
    Pending,
    Success,
    Timeout,
    QueueTimeout,
    ChecksumError,
    Cancelled,
    Retrying,
}
