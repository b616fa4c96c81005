/*
 * Records request/response exchanges from subscribed transaction endpoints into a bounded history
 * with running statistics. Endpoint queued, started, completed and bus events reach generic
 * handlers that create or look up a PacketTransaction keyed by the endpoint's transaction id,
 * attach transmit attempts and the response, then move it from the active map into a FIFO buffer.
 * Every handler returns at once unless CaptureEnabled is set, so a transaction queued while
 * capture was off is rebuilt from its completion data if capture is on by then. Statistics are
 * guarded by a lock, while the buffer and active map are concurrent collections.
 */
using System.Collections.Concurrent;
using Solsarel.Industrial.Bus.Drivers;

namespace Solsarel.Industrial.Bus.Serial
{
    /// <summary>
    /// Manages packet capture and transaction logging for protocol analysis.
    /// Subscribes to a <see cref="IPacketTransactionEndpoint{T}"/> and builds a complete
    /// transaction log with retry tracking, timing, and wire data capture.
    /// </summary>
    public class PacketCaptureService
    {
        /// <summary>
        /// Raised synchronously inside the endpoint event handlers after a transaction is created,
        /// after its start, and after it completes.
        /// </summary>
        public event EventHandler<PacketTransaction>? TransactionUpdated;

        /// <summary>
        /// Completed transactions in completion order, trimmed from the oldest end in
        /// CompleteTransaction once Count exceeds _maxBufferSize.
        /// </summary>
        readonly ConcurrentQueue<PacketTransaction> _transactionBuffer = new();
        /// <summary>
        /// In-flight transactions keyed by the endpoint's transaction id; filled at queue time and
        /// removed on completion, so an entry whose completion never arrives stays until ClearAll.
        /// </summary>
        readonly ConcurrentDictionary<Guid, PacketTransaction> _activeTransactions = new();
        /// <summary>
        /// Guards _statistics and _latencySampleCount together, because one update reads and writes
        /// several fields and the running mean depends on both.
        /// </summary>
        readonly object _statsLock = new();
        PacketStatistics _statistics = new();
        /// <summary>
        /// Number of latency samples folded into AverageLatencyMs.
        /// </summary>
        int _latencySampleCount;
        /// <summary>
        /// A lowered limit is applied on the next completion, not when set; a limit of zero or less
        /// empties the buffer on every completion.
        /// </summary>
        int _maxBufferSize = 10000;
        /// <summary>
        /// Off by default, so subscribing alone records nothing until this is set.
        /// </summary>
        bool _captureEnabled = false;

        public bool CaptureEnabled
        {
            get => _captureEnabled;
            set => _captureEnabled = value;
        }
        public int MaxBufferSize
        {
            get => _maxBufferSize;
            set => _maxBufferSize = value;
        }

        /// <summary>
        /// Subscribes to a transaction endpoint to capture all packet transactions.
        /// Enables wire buffer accumulation on the endpoint.
        /// </summary>
        public void SubscribeTo<T>(IPacketTransactionEndpoint<T> endpoint)
        {
            // Turns on raw wire accumulation at the endpoint even while CaptureEnabled is false.
            endpoint.WireBufferEnabled = true;

            // T is inferred from the endpoint, so the handlers attached are closed over that
            // packet type; subscribing the same endpoint twice attaches each handler twice and
            // every event is then handled twice.
            endpoint.TransactionQueued += OnTransactionQueued;
            endpoint.TransactionStarted += OnTransactionStarted;
            endpoint.TransactionCompleted += OnTransactionCompleted;
            endpoint.BusEvent += OnBusEvent;
        }

        /// <summary>
        /// Unsubscribes from a transaction endpoint and disables wire buffer accumulation.
        /// </summary>
        public void UnsubscribeFrom<T>(IPacketTransactionEndpoint<T> endpoint)
        {
            // Uses the same generic method groups as SubscribeTo, so delegate equality matches and
            // detaches them.
            endpoint.TransactionQueued -= OnTransactionQueued;
            endpoint.TransactionStarted -= OnTransactionStarted;
            endpoint.TransactionCompleted -= OnTransactionCompleted;
            endpoint.BusEvent -= OnBusEvent;
            endpoint.WireBufferEnabled = false;
        }

        // Handlers are generic so they can read Request/Response in their consumer-defined
        // packet type and convert to the wire-neutral PacketTransaction that stores them.

        void OnTransactionQueued<T>(object? sender, TransactionQueuedEventArgs<T> e)
        {
            if (!_captureEnabled) return;

            // For a ChecksumPacket request of at least two bytes, byte 0 becomes the packet id and
            // byte 1 selects the type; any other request leaves null and Other.
            byte? packetId = null;
            var type = PacketType.Other;

            if (e.Request is ChecksumPacket cp && cp.PacketData.Length >= 2)
            {
                packetId = cp.PacketData[0];
                type = GetPacketTypeFromCommand(cp.PacketData[1]);
            }

            var transaction = new PacketTransaction(
                Guid.NewGuid(),
                e.Timestamp,
                type, packetId,
                e.TimeoutMs,
                $"Transaction {e.TransactionId}",
                e.CallerTag);

            // Indexer assignment replaces an existing entry with the same id instead of throwing.
            _activeTransactions[e.TransactionId] = transaction;
            TransactionUpdated?.Invoke(this, transaction);
        }

        void OnTransactionStarted<T>(object? sender, TransactionStartedEventArgs<T> e)
        {
            if (!_captureEnabled) return;
            // A start with no queued record, such as one queued while capture was off or already
            // completed, is dropped here; completion builds the record later.
            if (!_activeTransactions.TryGetValue(e.TransactionId, out var transaction)) return;

            byte[] rawData = Array.Empty<byte>();
            if (e.Request is ChecksumPacket cp && cp.PacketData.Length >= 2)
                rawData = cp.PacketData;

            // The attempt is recorded whenever wire data is non-null, even if empty, but the
            // update event fires either way.
            if (e.RequestWireData is not null)
            {
                transaction.AddTransmitAttempt(rawData, e.RequestWireData);    
            }
            
            TransactionUpdated?.Invoke(this, transaction);
        }

        void OnTransactionCompleted<T>(object? sender, TransactionCompletedEventArgs<T> e)
        {
            if (!_captureEnabled) return;

            byte? packetId = null;
            var rawData = Array.Empty<byte>();
            var type = PacketType.Other;

            if (e.Request is ChecksumPacket cp && cp.PacketData.Length >= 2)
            {
                packetId = cp.PacketData[0];
                type = GetPacketTypeFromCommand(cp.PacketData[1]);
                rawData = cp.PacketData;
            }

            // Falls back to a new record using the start time when the queued event was not
            // captured.
            if (!_activeTransactions.TryGetValue(e.TransactionId, out var transaction))
            {
                // Transaction not captured at queue time — create from completion data.
                transaction = new PacketTransaction(
                    Guid.NewGuid(),
                    e.StartTime,
                    type, packetId,
                    e.TimeoutMs,
                    $"Transaction {e.TransactionId}",
                    e.CallerTag);
                // Unlike the start handler, this path needs non-empty wire data before recording
                // an attempt.
                if (e.RequestWireData != null && e.RequestWireData.Length > 0)
                {
                    transaction.AddTransmitAttempt(rawData, e.RequestWireData);
                }
            }

            byte[] responsePayload = Array.Empty<byte>();
            // A null or non-ChecksumPacket response leaves the payload empty.
            if (e.Response.Packet is ChecksumPacket rcp)
                responsePayload = rcp.PacketData;

            // Propagate the wire data (RX delimiters + escaping + checksum) that the
            // serial layer captured during extraction, together with the measured latency.
            switch (e.Response.Status)
            {
                // Valid and ChecksumFailed differ only in the checksum flag; Invalid keeps the
                // wire bytes and latency but stores an empty payload.
                case PacketResponseStatus.Valid:
                    transaction.CompleteWithResponse(responsePayload, e.Response.WireData, checksumOk: true, e.Response.LatencyMicroseconds);
                    break;
                case PacketResponseStatus.ChecksumFailed:
                    transaction.CompleteWithResponse(responsePayload, e.Response.WireData, checksumOk: false, e.Response.LatencyMicroseconds);
                    break;
                case PacketResponseStatus.Invalid:
                    transaction.CompleteWithResponse(Array.Empty<byte>(), e.Response.WireData, checksumOk: false, e.Response.LatencyMicroseconds);
                    break;
                case PacketResponseStatus.Timeout:
                    // Timeout and queue timeout paths pass no wire data or latency.
                    transaction.CompleteAsTimeout();
                    break;
                case PacketResponseStatus.QueueTimeout:
                    transaction.CompleteAsQueueTimeout();
                    break;
            }

            // Removal uses the endpoint's id, the same key used at queue time.
            CompleteTransaction(transaction, e.TransactionId);
        }

        void OnBusEvent<T>(object? sender, BusEventArgs<T> e)
        {
            if (!_captureEnabled) return;

            // Bus events are unsolicited packets — create a synthetic transaction.
            var transaction = new PacketTransaction(
                Guid.NewGuid(),
                DateTime.Now,
                PacketType.Other,
                packetId: null,
                timeoutMs: 0,
                "Unsolicited bus event",
                callerTag: null);

            switch (e.Response.Status)
            {
                case PacketResponseStatus.Valid:
                    transaction.CompleteWithResponse(Array.Empty<byte>(), e.Response.WireData, checksumOk: true);
                    break;
                case PacketResponseStatus.ChecksumFailed:
                case PacketResponseStatus.Invalid:
                    transaction.CompleteWithResponse(Array.Empty<byte>(), e.Response.WireData, checksumOk: false);
                    break;
                default:
                    transaction.CompleteAsTimeout();
                    break;
            }

            // This record was never stored in _activeTransactions, so only the statistics, buffer
            // and event steps of CompleteTransaction take effect.
            CompleteTransaction(transaction, transaction.TransactionId);
        }

        /// <summary>
        /// The byte is cast to CakeMessageType; ChangeState, Reset and the file operations all map
        /// to FirmwareOperation, and any unlisted or undefined value maps to Other.
        /// </summary>
        static PacketType GetPacketTypeFromCommand(byte commandByte) =>
            (CakeMessageType)commandByte switch
            {
                CakeMessageType.ReadObject        => PacketType.ReadObject,
                CakeMessageType.WriteObject       => PacketType.WriteObject,
                CakeMessageType.ReadProcessData   => PacketType.ReadProcessData,
                CakeMessageType.ChangeState or
                CakeMessageType.Reset =>
                                                     PacketType.FirmwareOperation,
                CakeMessageType.FileList or
                CakeMessageType.FileOpen or
                CakeMessageType.FileWrite or
                CakeMessageType.FileRead or
                CakeMessageType.FileClose or
                CakeMessageType.FileCrc =>
                                                     PacketType.FirmwareOperation,
                _                                 => PacketType.Other,
            };

        void CompleteTransaction(PacketTransaction transaction, Guid transactionId)
        {
             _activeTransactions.TryRemove(transactionId, out var _);

            // Statistics are updated before the enqueue, so a concurrent reader can briefly see
            // counts that include a transaction not yet in the buffer.
            UpdateStatistics(transaction);
            _transactionBuffer.Enqueue(transaction);
            // Count and TryDequeue are separate steps, so concurrent completions may both trim;
            // each loop stops once Count is within the limit. With a limit of 10000 and 10001
            // entries, only the oldest is dequeued.
            while (_transactionBuffer.Count > _maxBufferSize)
                _transactionBuffer.TryDequeue(out _);

            TransactionUpdated?.Invoke(this, transaction);
        }

        void UpdateStatistics(PacketTransaction transaction)
        {
            lock (_statsLock)
            {
                _statistics.TotalTransactions++;
                // A transaction counts as retried when it has more than one attempt; one with no
                // recorded attempts adds zero here.
                _statistics.TotalTransmitAttempts += transaction.TransmitAttempts.Count;

                if (transaction.TransmitAttempts.Count > 1)
                    _statistics.TransactionsWithRetries++;

                switch (transaction.Status)
                {
                    case TransactionStatus.Success:
                        _statistics.SuccessfulTransactions++;
                        // Latency feeds min, max and mean only for successful transactions that
                        // carry a value.
                        if (transaction.LatencyMicroseconds.HasValue)
                        {
                            double latencyMs = transaction.LatencyMicroseconds.Value / 1000.0;
                            // A MinLatencyMs of zero is treated as unset, so a genuine 0 ms sample
                            // is replaced by the next sample, e.g. 0 then 1.5 gives 1.5.
                            if (_statistics.MinLatencyMs == 0 || latencyMs < _statistics.MinLatencyMs)
                                _statistics.MinLatencyMs = latencyMs;
                            if (latencyMs > _statistics.MaxLatencyMs)
                                _statistics.MaxLatencyMs = latencyMs;
                            // Incremental mean: the previous average is weighted by the earlier
                            // count. For example, an average of 2 over 3 samples plus a new 6
                            // gives (2 * 3 + 6) / 4 = 3.
                            _latencySampleCount++;
                            _statistics.AverageLatencyMs =
                                (_statistics.AverageLatencyMs * (_latencySampleCount - 1) + latencyMs)
                                / _latencySampleCount;
                        }
                        break;
                    // Statuses not listed here change only the totals and retry counts.
                    case TransactionStatus.Timeout:
                        _statistics.TimeoutTransactions++;
                        break;
                    case TransactionStatus.ChecksumError:
                        _statistics.ChecksumErrorTransactions++;
                        break;
                    case TransactionStatus.Cancelled:
                        _statistics.CancelledTransactions++;
                        break;
                }
            }
        }

        /// <summary>
        /// Copies every field under the lock so the caller gets a consistent view and cannot change
        /// the live counters.
        /// </summary>
        public PacketStatistics GetStatistics()
        {
            lock (_statsLock)
            {
                return new PacketStatistics
                {
                    TotalTransactions = _statistics.TotalTransactions,
                    TotalTransmitAttempts = _statistics.TotalTransmitAttempts,
                    SuccessfulTransactions = _statistics.SuccessfulTransactions,
                    TimeoutTransactions = _statistics.TimeoutTransactions,
                    ChecksumErrorTransactions = _statistics.ChecksumErrorTransactions,
                    CancelledTransactions = _statistics.CancelledTransactions,
                    TransactionsWithRetries = _statistics.TransactionsWithRetries,
                    AverageLatencyMs = _statistics.AverageLatencyMs,
                    MinLatencyMs = _statistics.MinLatencyMs,
                    MaxLatencyMs = _statistics.MaxLatencyMs
                };
            }
        }

        /// <summary>
        /// Both are reset under the same lock, so the mean restarts from the next sample with
        /// correct weighting.
        /// </summary>
        public void ResetStatistics()
        {
            lock (_statsLock)
            {
                _statistics = new PacketStatistics();
                _latencySampleCount = 0;
            }
        }

        /// <summary>
        /// The snapshot runs oldest to newest; maxCount keeps the newest entries, e.g. 50 entries
        /// with maxCount 10 skips 40 and returns the last 10. A maxCount of zero or less returns an
        /// empty list when the buffer has entries.
        /// </summary>
        public List<PacketTransaction> GetTransactions(int? maxCount = null)
        {
            var list = _transactionBuffer.ToList();
            if (maxCount.HasValue && list.Count > maxCount.Value)
                return list.Skip(list.Count - maxCount.Value).ToList();
            return list;
        }

        public void ClearTransactions()
        {
            // Drains one item at a time; items completed concurrently may be removed or survive.
            while (_transactionBuffer.TryDequeue(out _)) { }
        }

        /// <summary>
        /// Also forgets in-flight transactions, so their later start events are ignored and their
        /// completions are rebuilt from completion data.
        /// </summary>
        public void ClearAll()
        {
            ClearTransactions();
            _activeTransactions.Clear();
            ResetStatistics();
        }
    }
}
