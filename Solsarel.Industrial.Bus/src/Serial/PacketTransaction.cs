using System;
using System.Collections.Generic;

namespace Solsarel.Industrial.Bus.Serial;

/// <summary>
/// Represents a single transaction attempt. Contains wire-level data for both
/// the transmission and response.
/// </summary>
public class PacketTransaction
{
    /// <summary>
    /// Unique identifier assigned when transaction is queued.
    /// Enables correlation between queue, start, and completion events.
    /// </summary>
    public Guid TransactionId { get; }
    
    /// <summary>
    /// When the transaction was initiated (queued or first transmission).
    /// </summary>
    public DateTime StartTime { get; set; }
    
    /// <summary>
    /// When the transaction completed (null if still in progress).
    /// </summary>
    public DateTime? CompletedTime { get; set; }
    
    /// <summary>
    /// Type identifier of the request packet.
    /// </summary>
    public PacketType Type { get; }
    
    /// <summary>
    /// Packet identifier extracted from transmitted packets (null until first transmission).
    /// </summary>
    public byte? PacketId { get; }
    
    /// <summary>
    /// Human-readable description of the packet.
    /// </summary>
    public string? Description { get; }

    /// <summary>
    /// Caller-provided descriptive label for this transaction.
    /// </summary>
    public string? CallerTag { get; }
    
    /// <summary>
    /// Final status of the transaction.
    /// </summary>
    public TransactionStatus Status { get; set; }
    
    /// <summary>
    /// Round-trip latency in microseconds (null if no response).
    /// </summary>
    public long? LatencyMicroseconds { get; set; }
    
    /// <summary>
    /// Final response received (null if transaction failed or still in progress).
    /// </summary>
    public PacketResponse? Response { get; set; }
    
    /// <summary>
    /// Configured timeout for this transaction in milliseconds.
    /// </summary>
    public int TimeoutMs { get; }

    /// <summary>
    /// All transmission attempts (includes retries).
    /// </summary>
    public List<TransmissionAttempt> TransmitAttempts { get; } = new();

    private readonly object _lock = new();

    public PacketTransaction(
        Guid transactionId,
        DateTime startTime,
        PacketType type,
        byte? packetId,
        int timeoutMs,
        string? description = null,
        string? callerTag = null)
    {
        TransactionId = transactionId;
        StartTime = startTime;
        Type = type;
        PacketId = packetId;
        TimeoutMs = timeoutMs;
        Description = description;
        CallerTag = callerTag;
    }

    /// <summary>
    /// Records a transmission attempt. Called by endpoint when packet is sent.
    /// </summary>
    public void AddTransmitAttempt(byte[] payloadData, byte[] wireData)
    {
        lock (_lock)
        {
            var attempt = new TransmissionAttempt(
                DateTime.Now,
                payloadData,
                wireData,
                TransmitAttempts.Count + 1
            );
            TransmitAttempts.Add(attempt);
            
            // The second and later attempts switch InProgress to Retrying. A status already set to
            // a final value is left unchanged.
            if (TransmitAttempts.Count > 1 && Status == TransactionStatus.InProgress)
            {
                Status = TransactionStatus.Retrying;
            }
        }
    }

    /// <summary>
    /// Marks transaction as successfully completed with response.
    /// </summary>
    public void CompleteWithResponse(byte[] payloadData, byte[] wireData, bool checksumOk)
    {
        CompleteWithResponse(payloadData, wireData, checksumOk, null);
    }

    /// <summary>
    /// Marks transaction as completed with response and endpoint-measured latency.
    /// </summary>
    public void CompleteWithResponse(byte[] payloadData, byte[] wireData, bool checksumOk, long? latencyMicroseconds)
    {
        lock (_lock)
        {
            Response = new PacketResponse(DateTime.Now, payloadData, wireData, checksumOk);
            CompletedTime = DateTime.Now;
            // The transaction is completed even when the checksum fails. IsCompleted becomes true
            // and IsError also becomes true.
            Status = checksumOk ? TransactionStatus.Success : TransactionStatus.ChecksumError;
            
            // A latency measured by the endpoint takes precedence. The timestamp difference is
            // used only when none was passed and at least one attempt was recorded. Otherwise
            // LatencyMicroseconds keeps its previous value.
            if (latencyMicroseconds.HasValue)
            {
                LatencyMicroseconds = latencyMicroseconds.Value;
            }
            else if (TransmitAttempts.Count > 0)
            {
                // This measures from the first attempt, index 0, so a retried transaction's
                // latency includes every retry. Example: first send at 10.000 s and response at
                // 10.250 s gives 250000 µs.
                var lastAttempt = TransmitAttempts[0];
                // TotalMilliseconds carries a fraction, so the product keeps sub-millisecond
                // precision before it is truncated to a whole number of microseconds.
                LatencyMicroseconds = (long)((Response.Timestamp - lastAttempt.Timestamp).TotalMilliseconds * 1000);
            }
        }
    }

    /// <summary>
    /// Marks transaction as timed out (no response within timeout period).
    /// </summary>
    public void CompleteAsTimeout()
    {
        lock (_lock)
        {
            // Only an unfinished transaction can time out, so a late timeout cannot overwrite
            // Success or ChecksumError.
            if (Status == TransactionStatus.InProgress || Status == TransactionStatus.Retrying)
            {
                CompletedTime = DateTime.Now;
                Status = TransactionStatus.Timeout;
            }
        }
    }

    /// <summary>
    /// Marks transaction as queue timeout (could not begin execution within timeout period).
    /// </summary>
    public void CompleteAsQueueTimeout()
    {
        lock (_lock)
        {
            // This uses the same guard as CompleteAsTimeout. A transaction that already finished
            // keeps its final status.
            if (Status == TransactionStatus.InProgress || Status == TransactionStatus.Retrying)
            {
                CompletedTime = DateTime.Now;
                Status = TransactionStatus.QueueTimeout;
            }
        }
    }

    /// <summary>
    /// Marks transaction as cancelled.
    /// </summary>
    public void CompleteAsCancelled()
    {
        lock (_lock)
        {
            // Unlike the timeout paths there is no status guard, so cancelling overwrites any
            // earlier result, including Success.
            CompletedTime = DateTime.Now;
            Status = TransactionStatus.Cancelled;
        }
    }

    /// <summary>
    /// Returns true if transaction is complete (success or failure).
    /// </summary>
    public bool IsCompleted => CompletedTime != null;

    /// <summary>
    /// Returns true if transaction completed with error.
    /// </summary>
    public bool IsError => 
        Status == TransactionStatus.Timeout || 
        Status == TransactionStatus.QueueTimeout || 
        Status == TransactionStatus.ChecksumError || 
        Status == TransactionStatus.Cancelled;

    /// <summary>
    /// Returns formatted string with transaction details for logging/display.
    /// </summary>
    public string GetDetailSummary()
    {
        // This reads the attempt list and the response without taking _lock. A transmit or
        // completion on another thread may interleave with it.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Transaction ID: {TransactionId}");
        sb.AppendLine($"Type: {Type}");
        sb.AppendLine($"Packet ID: {(PacketId.HasValue ? $"0x{PacketId.Value:X2}" : "N/A")}");
        sb.AppendLine($"Description: {Description ?? "N/A"}");
        sb.AppendLine($"Start: {StartTime:HH:mm:ss.fff}");
        sb.AppendLine($"Completed: {(CompletedTime.HasValue ? CompletedTime.Value.ToString("HH:mm:ss.fff") : "Pending")}");
        sb.AppendLine($"Status: {Status}");
        sb.AppendLine($"Timeout Config: {TimeoutMs}ms");
        sb.AppendLine($"Latency: {(LatencyMicroseconds.HasValue ? $"{LatencyMicroseconds.Value / 1000.0:F2}ms" : "N/A")}");
        sb.AppendLine($"Attempts: {TransmitAttempts.Count}");
        
        sb.AppendLine();
        
        for (int i = 0; i < TransmitAttempts.Count; i++)
        {
            var attempt = TransmitAttempts[i];
            sb.AppendLine($"--- Attempt {attempt.AttemptNumber} ({attempt.Timestamp:HH:mm:ss.fff}) ---");
            sb.AppendLine($"TX Payload:  {attempt.GetPayloadHex(256)}");
            sb.AppendLine($"TX Wire:     {attempt.GetWireHex(256)}");
            sb.AppendLine();
        }
       
        sb.AppendLine("--- Response ---");

        if (Response != null)
        {
            sb.AppendLine($"RX Time:     {Response.Timestamp:HH:mm:ss.fff}");
            sb.AppendLine($"RX Payload:  {Response.GetPayloadHex(256)}");
            
            // RX Wire is omitted when there are no wire bytes. The payload line is always printed.
            if (Response.WireData != null && Response.WireData.Length != 0)
            {
                sb.AppendLine($"RX Wire:     {Response.GetWireHex(256)}");
            }

            sb.AppendLine($"Checksum OK: {Response.ChecksumOk}");
        }
        else
        {
            // Only a Timeout status gets the timeout wording. QueueTimeout, Cancelled and
            // in-progress states all show "(No response yet)".
            sb.AppendLine(Status == TransactionStatus.Timeout
                ? $"(No response received - timeout after {TimeoutMs}ms)"
                : "(No response yet)");
        }
        
        return sb.ToString();
    }
}
