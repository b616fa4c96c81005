namespace Solsarel.Industrial.Bus.Serial;

/// <summary>
/// InProgress is 0 (a new transaction starts in it); new values appended at the end keep the existing numbers.
/// </summary>
public enum TransactionStatus
{
    InProgress,
    Success,
    Timeout,
    QueueTimeout,
    ChecksumError,
    Cancelled,
    Retrying,
}
