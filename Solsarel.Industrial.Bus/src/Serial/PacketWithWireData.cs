namespace Solsarel.Industrial.Bus.Serial
{
    /// <summary>
    /// Represents a packet with its associated raw wire data.
    /// </summary>
    /// <typeparam name="T">The packet type.</typeparam>
    /// <param name="packet">The deserialized packet.</param>
    /// <param name="wireData">The raw wire data.</param>
    public class PacketWithWireData<T>(
        T packet,
        byte[] wireData)
    {
        /// <summary>
        /// Gets the deserialized packet.
        /// </summary>
        public T Packet { get; } = packet;
        
        /// <summary>
        /// Gets the raw wire data.
        /// </summary>
        public byte[] WireData { get; } = wireData;
    }

    /// <summary>
    /// Comprehensive packet transaction statistics.
    /// </summary>
    public class PacketStatistics
    {
        /// <summary>
        /// Gets the total number of transactions attempted.
        /// </summary>
        public long TotalTransactions { get; set; }
        
        /// <summary>
        /// Gets the total number of transmit attempts (including retries).
        /// </summary>
        public long TotalTransmitAttempts { get; set; }
        
        /// <summary>
        /// Gets the number of successful transactions.
        /// </summary>
        public long SuccessfulTransactions { get; set; }
        
        /// <summary>
        /// Gets the number of timed out transactions.
        /// </summary>
        public long TimeoutTransactions { get; set; }
        
        /// <summary>
        /// Gets the number of transactions with checksum errors.
        /// </summary>
        public long ChecksumErrorTransactions { get; set; }
        
        /// <summary>
        /// Gets the number of cancelled transactions.
        /// </summary>
        public long CancelledTransactions { get; set; }
        
        /// <summary>
        /// Gets transactions with retries.
        /// </summary>
        public long TransactionsWithRetries { get; set; }
        
        /// <summary>
        /// Gets the average latency in milliseconds.
        /// </summary>
        public double AverageLatencyMs { get; set; }
        
        /// <summary>
        /// Gets the minimum latency in milliseconds.
        /// </summary>
        public double MinLatencyMs { get; set; }
        
        /// <summary>
        /// Gets the maximum latency in milliseconds.
        /// </summary>
        public double MaxLatencyMs { get; set; }
        
        /// <summary>
        /// Gets the success rate as a percentage.
        /// </summary>
        public double SuccessRate => TotalTransactions > 0 
            ? (double)SuccessfulTransactions / TotalTransactions * 100 
            : 0;
        
        /// <summary>
        /// Gets the error rate as a percentage.
        /// </summary>
        public double ErrorRate => TotalTransactions > 0 
            ? (double)(TimeoutTransactions + ChecksumErrorTransactions) / TotalTransactions * 100 
            : 0;
    }
}
