namespace Solsarel.Industrial.Bus.Serial
{
    /// <summary>
    /// Direction of a packet transmission.
    /// </summary>
    public enum PacketDirection
    {
        /// <summary>
        /// Packet was sent (transmitted).
        /// </summary>
        Transmitted,
        
        /// <summary>
        /// Packet was received.
        /// </summary>
        Received
    }

    /// <summary>
    /// Status of a packet transmission/reception.
    /// </summary>
    public enum PacketStatus
    {
        /// <summary>
        /// Packet was successful.
        /// </summary>
        Success,
        
        /// <summary>
        /// Packet timed out.
        /// </summary>
        Timeout,
        
        /// <summary>
        /// Checksum verification failed.
        /// </summary>
        ChecksumError,
        
        /// <summary>
        /// Invalid packet structure.
        /// </summary>
        InvalidPacket,
        
        /// <summary>
        /// Unknown status.
        /// </summary>
        Unknown
    }

    /// <summary>
    /// Represents a captured packet event for logging and analysis.
    /// </summary>
    public class PacketEvent
    {
        /// <summary>
        /// Gets the timestamp when the event occurred.
        /// </summary>
        public DateTime Timestamp { get; }
        
        /// <summary>
        /// Gets the packet direction (transmitted or received).
        /// </summary>
        public PacketDirection Direction { get; }
        
        /// <summary>
        /// Gets the packet status.
        /// </summary>
        public PacketStatus Status { get; }
        
        /// <summary>
        /// Gets the packet type.
        /// </summary>
        public PacketType Type { get; }
        
        /// <summary>
        /// Gets the raw packet data (if available).
        /// </summary>
        public byte[]? RawData { get; }
        
        /// <summary>
        /// Gets the packet identifier/sequence number (if available).
        /// </summary>
        public byte? PacketId { get; }
        
        /// <summary>
        /// Gets a human-readable description of the packet.
        /// </summary>
        public string? Description { get; }
        
        /// <summary>
        /// Gets the timeout value used for this transaction (in milliseconds).
        /// Null if not applicable.
        /// </summary>
        public int? TimeoutMs { get; }
        
        /// <summary>
        /// Gets the actual latency measured for this transaction (in microseconds).
        /// Null if not applicable.
        /// </summary>
        public long? LatencyMicroseconds { get; }

        /// <summary>
        /// The timestamp is not a parameter. It is taken when the event is constructed.
        /// </summary>
        public PacketEvent(
            PacketDirection direction,
            PacketStatus status,
            byte[]? rawData = null,
            byte? packetId = null,
            PacketType type = PacketType.Unknown,
            string? description = null,
            int? timeoutMs = null,
            long? latencyMicroseconds = null)
        {
            // Local time, not UTC.
            Timestamp = DateTime.Now;
            Direction = direction;
            Status = status;
            // The array is kept as given, not copied.
            RawData = rawData;
            PacketId = packetId;
            Type = type;
            Description = description;
            TimeoutMs = timeoutMs;
            LatencyMicroseconds = latencyMicroseconds;
        }

        /// <summary>
        /// Gets a hex representation of the raw data.
        /// </summary>
        /// <param name="maxBytes">Maximum bytes to show.</param>
        /// <returns>Hex string.</returns>
        public string GetHexDump(int maxBytes = 32)
        {
            // Null and empty both give an empty string, with no ellipsis.
            if (RawData == null || RawData.Length == 0)
                return string.Empty;
            
            // The default limit is shorter than in the transaction types. A 40-byte packet shows
            // 32 bytes followed by "...".
            int bytesToShow = Math.Min(maxBytes, RawData.Length);
            // Dashes from BitConverter become spaces, for example "0A FF".
            string hex = BitConverter.ToString(RawData, 0, bytesToShow).Replace("-", " ");
            
            if (RawData.Length > maxBytes)
                hex += "...";
            
            return hex;
        }

        /// <summary>
        /// Checks if this is an error event.
        /// </summary>
        public bool IsError => Status != PacketStatus.Success;
    }
}
