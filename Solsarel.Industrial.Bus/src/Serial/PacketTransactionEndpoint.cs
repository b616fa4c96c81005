using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Solsarel.Industrial.Bus.Serial;

/// <summary>
/// Pending transaction waiting for response.
/// </summary>
internal class PendingTransaction<T>
{
    /// <summary>
    /// Unique transaction identifier for correlation.
    /// </summary>
    public Guid TransactionId { get; }
    
    /// <summary>
    /// Request packet sent.
    /// </summary>
    public T Request { get; }
    
    /// <summary>
    /// Expected response packet ID.
    /// </summary>
    public byte ExpectedPacketId { get; }
    
    /// <summary>
    /// Completion source for async/await.
    /// </summary>
    public TaskCompletionSource<PacketResponse<T>> Tcs { get; }
    
    /// <summary>
    /// Stopwatch for timing.
    /// </summary>
    public Stopwatch Stopwatch { get; }
    
    /// <summary>
    /// Timeout in milliseconds.
    /// </summary>
    public int TimeoutMs { get; }

    /// <summary>
    /// Request wire data (null until sent).
    /// </summary>
    public byte[]? RequestWireData { get; private set; }

    /// <summary>
    /// Timestamp when transaction was created.
    /// </summary>
    public DateTime StartTime { get; }

    // Time when the packet was actually written to the serial port.
    // Used to measure wire latency (excludes queue wait time).
    private long? _sentTimestampTicks;

    /// <summary>
    /// Returns true once MarkSent() has been called — i.e. the packet has been written to the serial port.
    /// A transaction is in the queue phase until this is true.
    /// </summary>
    public bool WasSent => RequestWireData != null;

    public PendingTransaction(T request, byte expectedPacketId, int timeoutMs)
    {
        TransactionId = Guid.NewGuid();
        Request = request;
        ExpectedPacketId = expectedPacketId;
        TimeoutMs = timeoutMs;
        // Continuations run asynchronously so that TrySetResult, called on the receive thread,
        // does not run the awaiting caller's code inline on that thread.
        Tcs = new TaskCompletionSource<PacketResponse<T>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The stopwatch starts at construction, which is queue entry. ElapsedMicroseconds and
        // RemainingMs therefore include time spent waiting for the bus.
        Stopwatch = Stopwatch.StartNew();
        StartTime = DateTime.Now;
    }

    /// <summary>
    /// Marks the transaction as sent at the current moment.
    /// Also records the wire-latency reference point.
    /// </summary>
    public void MarkSent(byte[] wireData)
    {
        RequestWireData = wireData;
        // This is stored in stopwatch ticks, not DateTime, so wire latency uses the same monotonic
        // clock as the deadline.
        _sentTimestampTicks = Stopwatch.ElapsedTicks;
    }

    /// <summary>
    /// Returns elapsed wall-clock microseconds since pending transaction created (queue start).
    /// Used for queue timeout reporting.
    /// </summary>
    public long ElapsedMicroseconds => Stopwatch.ElapsedTicks * 1_000_000L / Stopwatch.Frequency;

    /// <summary>
    /// Returns wire round-trip latency in microseconds — from when the packet was
    /// written to the serial port until now. Does NOT include queue wait.
    /// Returns null if the packet was never sent.
    /// </summary>
    public long? WireLatencyMicroseconds =>
        _sentTimestampTicks.HasValue
            ? (Stopwatch.ElapsedTicks - _sentTimestampTicks.Value) * 1_000_000L / Stopwatch.Frequency
            : null;

    /// <summary>
    /// Returns wall-clock milliseconds remaining before the overall timeout from queue start.
    /// Returns 0 if already expired.
    /// </summary>
    public int RemainingMs => Math.Max(0, TimeoutMs - (int)Stopwatch.ElapsedMilliseconds);

    /// <summary>
    /// This uses the same clock as RemainingMs. Once RemainingMs reaches 0, IsExpired is true.
    /// </summary>
    public bool IsExpired => Stopwatch.ElapsedMilliseconds >= TimeoutMs;
}

/// <summary>
/// Decorator that adds transaction management to any IPacketEndpoint.
/// 
/// Responsibilities:
/// - Bus arbitration (only one transaction at a time)
/// - Response correlation (match responses to requests)
/// - Timeout management (cancel timed-out transactions)
///   * Queue phase: countdown from queue start during wait-for-bus
///   * Wire phase: remainder of the same deadline during wait-for-response
/// - Telemetry wrapping (expose underlying endpoint events)
/// 
/// This is the core of the transaction pattern.
/// </summary>
public class PacketTransactionEndpoint<T> : IPacketTransactionEndpoint<T>
{
    private readonly IPacketEndpoint<T> _endpoint;
    private readonly Func<T, byte> _getPacketId;
    
    // Semaphore: only one transaction at a time (bus-level exclusivity)
    private readonly SemaphoreSlim _busSemaphore = new(1, 1);
    
    // All active transactions (queue + wire phases) — for abort/timeout/insight tracking
    private readonly object _queueLock = new();
    /// <summary>
    /// This holds both queue-phase and wire-phase entries. Any access must hold _queueLock because
    /// the receive thread reads the list.
    /// </summary>
    private readonly List<PendingTransaction<T>> _pendingTransactions = new();

    // Telemetry forwarding
    public event EventHandler<BusEventArgs<T>>? BusEvent;
    public event EventHandler<TransactionQueuedEventArgs<T>>? TransactionQueued;
    public event EventHandler<TransactionStartedEventArgs<T>>? TransactionStarted;
    public event EventHandler<TransactionCompletedEventArgs<T>>? TransactionCompleted;
    public event EventHandler<bool>? ConnectionStatusChanged;

    public bool Connected => _endpoint.Connected;
    
    public bool WireBufferEnabled
    {
        get => _endpoint.WireBufferEnabled;
        set => _endpoint.WireBufferEnabled = value;
    }

    /// <summary>
    /// Creates transaction wrapper around an existing packet endpoint.
    /// </summary>
    public PacketTransactionEndpoint(IPacketEndpoint<T> endpoint, Func<T, byte> getPacketId)
    {
        _endpoint = endpoint;
        _getPacketId = getPacketId;
        // Subscribed in the constructor and never removed, so this wrapper lives as long as the
        // endpoint raises events.
        _endpoint.PacketReceived += OnPacketReceived;
        _endpoint.ConnectionStatusChanged += OnConnectionStatusChanged;
    }

    /// <summary>
    /// Executes a complete transaction: acquire bus, send, wait for response, return.
    ///
    /// A single deadline (queue start + timeoutMs) covers both phases:
    /// Queue phase: waiting for the bus semaphore. Packets that can't start before
    /// the deadline are discarded (QueueTimeout).
    /// Wire phase: packet sent and waiting for response. The response must arrive
    /// before the same deadline (Timeout / no response).
    /// </summary>
    public async Task<PacketResponse<T>> ExecuteTransactionAsync(
        T request,
        int timeoutMs,
        CancellationToken cancellationToken = default,
        string? callerTag = null)
    {
        // Fingerprint packet ID once up front (used for response matching)
        byte packetId = _getPacketId(request);

        // Creating this starts the overall deadline clock, before the bus is requested.
        var pending = new PendingTransaction<T>(request, packetId, timeoutMs);

        // Track all active transactions for abort/timeout/insight.
        // Added before the semaphore wait so the entry exists during the queue phase;
        // MarkSent() flips it to the wire phase once the packet is written.
        lock (_queueLock)
        {
            // This is added before the semaphore wait so that a disconnect can fault the
            // transaction even while it is still queued.
            _pendingTransactions.Add(pending);
        }

        TransactionQueued?.Invoke(this, new TransactionQueuedEventArgs<T>(pending.TransactionId, request, timeoutMs, callerTag));

        try
        {
            // ── Queue phase ───────────────────────────────────────────────────
            // Race the semaphore against the wall-clock deadline (queue start + timeoutMs).
            bool acquired = await _busSemaphore.WaitAsync(pending.RemainingMs, cancellationToken);

            // A zero RemainingMs makes WaitAsync a non-blocking try. An already expired request
            // only gets the bus if it is free right now.
            if (!acquired)
            {
                // Could not start within the timeout window
                var timedOut = PacketResponse<T>.QueueTimedOut(pending.ElapsedMicroseconds);
                TransactionCompleted?.Invoke(this, new TransactionCompletedEventArgs<T>(
                    pending.TransactionId, request, [], timedOut, timeoutMs, 1, pending.StartTime, callerTag));
                return timedOut;
            }

            try
            {
                // If the deadline expired exactly as we acquired the semaphore, treat as queue timeout.
                if (pending.IsExpired)
                {
                    var timedOut = PacketResponse<T>.QueueTimedOut(pending.ElapsedMicroseconds);
                    TransactionCompleted?.Invoke(this, new TransactionCompletedEventArgs<T>(
                        pending.TransactionId, request, [], timedOut, timeoutMs, 1, pending.StartTime, callerTag));
                    return timedOut;
                }

                // ── Wire phase ────────────────────────────────────────────────
                // A transaction already faulted while queued (e.g. connection lost) is not sent.
                if (pending.Tcs.Task.IsCompleted)
                {
                    return await pending.Tcs.Task;
                }

                // Flush any buffered wire data before send.
                _endpoint.FlushWireBuffer();

                // Send packet
                byte[] requestWireData = _endpoint.Send(request);
                // From here on OnPacketReceived may match this entry. A reply that arrives before
                // this point is treated as unsolicited.
                pending.MarkSent(requestWireData);

                TransactionStarted?.Invoke(this, new TransactionStartedEventArgs<T>(pending.TransactionId, request, requestWireData, timeoutMs, callerTag));

                // Create linked cancellation that respects both the remaining time before the deadline
                // and external cancellation.
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // This is the remainder of the single deadline. Example: with timeoutMs 500 and
                // 120 ms spent queued, the reply wait gets 380 ms.
                linkedCts.CancelAfter(pending.RemainingMs);

                try
                {
                    // Wait for response within the remaining time
                    var response = await pending.Tcs.Task.WaitAsync(linkedCts.Token);

                    TransactionCompleted?.Invoke(this, new TransactionCompletedEventArgs<T>(
                        pending.TransactionId, request, requestWireData, response, timeoutMs, 1, pending.StartTime, callerTag));

                    return response;
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // Wire timeout — no response before the deadline.
                    // WireLatencyMicroseconds measured from send instant to now, excluding queue wait time.
                    var timedOut = PacketResponse<T>.TimedOut(pending.WireLatencyMicroseconds ?? pending.ElapsedMicroseconds);
                    TransactionCompleted?.Invoke(this, new TransactionCompletedEventArgs<T>(
                        pending.TransactionId, request, requestWireData, timedOut, timeoutMs, 1, pending.StartTime, callerTag));
                    return timedOut;
                }
            }
            finally
            {
                // The bus is released only after the response or timeout, so the next request
                // cannot be sent while this one awaits its reply.
                _busSemaphore.Release();
            }
        }
        finally
        {
            lock (_queueLock)
            {
                // The entry is removed in every outcome. Otherwise later replies with the same
                // packet ID could match a stale transaction.
                _pendingTransactions.Remove(pending);
            }
        }
    }

    public Task ConnectAsync(int timeoutMs) => _endpoint.ConnectAsync(timeoutMs);
    public Task DisconnectAsync() => _endpoint.DisconnectAsync();

    /// <summary>
    /// Called by underlying endpoint when packet is received.
    /// Attempts to match packet ID to pending transaction.
    /// If no match, forwards as unsolicited packet.
    /// </summary>
    private void OnPacketReceived(object? sender, PacketWithWireData<T> e)
    {
        byte packetId;
        try
        {
            // The caller-supplied ID extractor may throw on malformed input. That must not break
            // the receive loop.
            packetId = _getPacketId(e.Packet);
        }
        catch
        {
            // getPacketId failed (malformed packet) — forward as unsolicited, no response correlation
            var fallback = PacketResponse<T>.Valid(e.Packet, e.WireData, null);
            BusEvent?.Invoke(this, new BusEventArgs<T>(fallback, true));
            return;
        }

        // Extract checksum status if packet supports it
        bool checksumOk = e.Packet is ChecksumPacket cp ? cp.ChecksumOk : true;

        // Attempt to find matching transaction (correlation)
        PendingTransaction<T>? matchedTransaction = null;
        
        lock (_queueLock)
        {
            foreach (var t in _pendingTransactions)
            {
                // Only entries that were sent are eligible. A queued request with the same ID must
                // not steal another transaction's reply.
                if (!t.WasSent) continue;  // skip queue-phase transactions (not yet sent)
                // The first sent entry with the same ID wins. With one bus holder at a time, at
                // most one entry is normally in the wire phase.
                if (t.ExpectedPacketId == packetId)
                {
                    matchedTransaction = t;
                    break;
                }
            }
        }
            
        PacketResponse<T> response;
        if (matchedTransaction != null)
        {
            // Matched transaction — complete the waiting caller
            response = !checksumOk
                ? PacketResponse<T>.ChecksumFailed(e.Packet, e.WireData, matchedTransaction.WireLatencyMicroseconds ?? matchedTransaction.ElapsedMicroseconds)
                : PacketResponse<T>.Valid(e.Packet, e.WireData, matchedTransaction.WireLatencyMicroseconds ?? matchedTransaction.ElapsedMicroseconds);
            // TrySetResult ignores a reply for a transaction whose result is already set, such as
            // a duplicate reply.
            matchedTransaction.Tcs.TrySetResult(response);
        }
        else
        {
            // Unsolicited packet (no pending transaction) — forward to listeners
            response = !checksumOk
                ? PacketResponse<T>.ChecksumFailed(e.Packet, e.WireData, null)
                : PacketResponse<T>.Valid(e.Packet, e.WireData, null);
            BusEvent?.Invoke(this, new BusEventArgs<T>(response, true));
        }
    }

    /// <summary>
    /// Handles connection status changes. If disconnected, abort all pending transactions.
    /// </summary>
    private void OnConnectionStatusChanged(object? sender, bool connected)
    {
        ConnectionStatusChanged?.Invoke(this, connected);
        
        if (!connected)
        {
            // Abort all pending transactions
            List<PendingTransaction<T>> pending;
            lock (_queueLock)
            {
                // The list is copied under the lock and faulted outside it, so continuations or
                // handlers cannot run while _queueLock is held.
                pending = new List<PendingTransaction<T>>(_pendingTransactions);
            }

            foreach (var t in pending)
            {
                // Queue-phase entries are faulted too, but a caller still waiting on the semaphore
                // only notices once it acquires the bus, before sending.
                t.Tcs.TrySetException(new InvalidOperationException("Connection lost during transaction"));
            }
        }
    }
}
