namespace Solsarel.Industrial.Bus.Serial
{
    /// <summary>
    /// Represents the status of a packet transaction response.
    /// </summary>
    public enum PacketResponseStatus
    {
        /// <summary>
        /// Transaction completed successfully with valid response
        /// </summary>
        Valid,
        
        /// <summary>
        /// Transaction completed with received packet failing checksum validation
        /// </summary>
        ChecksumFailed,
        
        /// <summary>
        /// Transaction completed but received packet is invalid/malformed
        /// </summary>
        Invalid,
        
        /// <summary>
        /// No response received within timeout period
        /// </summary>
        Timeout,

        /// <summary>
        /// Request timed out while waiting in the transmit queue before being dequeued for transmission.
        /// </summary>
        QueueTimeout
    }

    /// <summary>
    /// Represents a complete packet transaction response, including status, packet data, wire data, and timing.
    /// </summary>
    public class PacketResponse<T>
    {
        /// <summary>
        /// Gets the response status
        /// </summary>
        public PacketResponseStatus Status { get; }

        /// <summary>
        /// Gets the received packet (null if timeout or invalid packet structure)
        /// </summary>
        public T? Packet { get; }

        /// <summary>
        /// Gets the raw wire data as it was received over the communication channel (null if timeout).
        /// Includes all framing bytes, escape sequences, and checksums exactly as transmitted.
        /// </summary>
        public byte[] WireData { get; }

        /// <summary>
        /// Gets the timestamp when the response was completed
        /// </summary>
        public DateTime Timestamp { get; }

        /// <summary>
        /// Gets the transaction latency in microseconds (null if timeout).
        /// This is the measured round-trip time from packet transmission to response validation,
        /// calculated using a high-resolution stopwatch (1μs precision).
        /// </summary>
        public long? LatencyMicroseconds { get; }

        /// <summary>
        /// Indicates whether the transaction completed successfully
        /// </summary>
        public bool IsSuccess => Status == PacketResponseStatus.Valid;

        /// <summary>
        /// Indicates whether any error occurred
        /// </summary>
        public bool IsError => Status != PacketResponseStatus.Valid;

        /// <summary>
        /// Creates a new packet transaction response.
        /// </summary>
        public PacketResponse(
            PacketResponseStatus status,
            T? packet,
            byte[] wireData,
            DateTime timestamp,
            long? latencyMicroseconds = null)
        {
            Status = status;
            Packet = packet;
            // Null is replaced with an empty array, so WireData.Length is always safe to read.
            // Timeouts carry an empty array, not null.
            WireData = wireData ?? Array.Empty<byte>();
            Timestamp = timestamp;
            // The factories pass DateTime.Now, so Timestamp is the local time the response object
            // was created.
            LatencyMicroseconds = latencyMicroseconds;
        }

        /// <summary>
        /// Factory method for valid response.
        /// </summary>
        public static PacketResponse<T> Valid(T packet, byte[] wireData, long? latencyMicroseconds = null) =>
            new(PacketResponseStatus.Valid, packet, wireData, DateTime.Now, latencyMicroseconds);

        /// <summary>
        /// Factory method for checksum failed response.
        /// </summary>
        public static PacketResponse<T> ChecksumFailed(T packet, byte[] wireData, long? latencyMicroseconds = null) =>
            new(PacketResponseStatus.ChecksumFailed, packet, wireData, DateTime.Now, latencyMicroseconds);

        /// <summary>
        /// Factory method for invalid data response.
        /// </summary>
        public static PacketResponse<T> InvalidData(byte[] wireData, long? latencyMicroseconds = null) =>
            new(PacketResponseStatus.Invalid, default, wireData, DateTime.Now, latencyMicroseconds);

        /// <summary>
        /// Factory method for timeout response.
        /// </summary>
        public static PacketResponse<T> TimedOut(long? latencyMicroseconds = null) =>
            new(PacketResponseStatus.Timeout, default, Array.Empty<byte>(), DateTime.Now, latencyMicroseconds);

        /// <summary>
        /// Factory method for queue timeout response — request was dequeued after its deadline had passed.
        /// </summary>
        public static PacketResponse<T> QueueTimedOut(long? latencyMicroseconds = null) =>
            new(PacketResponseStatus.QueueTimeout, default, Array.Empty<byte>(), DateTime.Now, latencyMicroseconds);

        /// <summary>
        /// Returns a string representation of the response.
        /// </summary>
        public override string ToString()
        {
            // Microseconds shown as milliseconds with two decimals, so 1234 becomes "1.23ms". The
            // decimal separator follows the current culture.
            var latencyStr = LatencyMicroseconds.HasValue ? $", Latency={LatencyMicroseconds.Value / 1000.0:F2}ms" : "";
            // Omitted when there is no wire data, so timeouts show only their status.
            var wireStr = WireData.Length > 0 ? $", WireData={WireData.Length} bytes" : "";
            // For example "PacketResponse[Valid, Latency=1.23ms, WireData=12 bytes]".
            return $"PacketResponse[{Status}{latencyStr}{wireStr}]";
        }
    }
}
