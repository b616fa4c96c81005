using Solsarel.Industrial.Bus.Drivers;

namespace Solsarel.Industrial.Bus.Serial
{
    /// <summary>
    /// Represents a single wire transmission attempt within a transaction.
    /// </summary>
    public class TransmissionAttempt
    {
        /// <summary>
        /// Gets the timestamp when this transmission occurred.
        /// </summary>
        public DateTime Timestamp { get; }
        
        /// <summary>
        /// Gets the payload data (unframed, without delimiters or checksums).
        /// </summary>
        public byte[] PayloadData { get; }
        
        /// <summary>
        /// Gets the raw wire data (framed with delimiters, escapes, and checksum).
        /// </summary>
        public byte[] WireData { get; }
        
        /// <summary>
        /// Gets the attempt number (1 for first transmission, 2 for first retry, etc).
        /// </summary>
        public int AttemptNumber { get; }

        /// <summary>
        /// The arrays are kept as given, not copied.
        /// </summary>
        public TransmissionAttempt(DateTime timestamp, byte[] payloadData, byte[] wireData, int attemptNumber)
        {
            Timestamp = timestamp;
            PayloadData = payloadData;
            WireData = wireData;
            AttemptNumber = attemptNumber;
        }

        /// <summary>
        /// Gets a hex representation of the payload data.
        /// </summary>
        public string GetPayloadHex(int maxBytes = 256)
        {
            // Null and empty both give an empty string, with no ellipsis.
            if (PayloadData == null || PayloadData.Length == 0)
                return string.Empty;
            
            // For example, a 300-byte payload with the default limit shows 256 bytes followed by
            // "...". A maxBytes of 0 gives just "...", and a negative value makes BitConverter
            // throw.
            int bytesToShow = Math.Min(maxBytes, PayloadData.Length);
            // BitConverter separates bytes with dashes, for example "0A-FF", which become spaces.
            string hex = BitConverter.ToString(PayloadData, 0, bytesToShow).Replace("-", " ");
            
            if (PayloadData.Length > maxBytes)
                hex += "...";
            
            return hex;
        }

        /// <summary>
        /// Gets a hex representation of the wire data.
        /// </summary>
        public string GetWireHex(int maxBytes = 256)
        {
            // Same rules as GetPayloadHex, applied to the framed bytes.
            if (WireData == null || WireData.Length == 0)
                return string.Empty;
            
            int bytesToShow = Math.Min(maxBytes, WireData.Length);
            string hex = BitConverter.ToString(WireData, 0, bytesToShow).Replace("-", " ");
            
            if (WireData.Length > maxBytes)
                hex += "...";
            
            return hex;
        }
    }

    /// <summary>
    /// Represents a response received within a transaction.
    /// </summary>
    public class PacketResponse
    {
        /// <summary>
        /// Gets the timestamp when the response was received.
        /// </summary>
        public DateTime Timestamp { get; }

        /// <summary>
        /// Gets the payload data (unframed, without delimiters or checksums).
        /// </summary>
        public byte[] PayloadData { get; }

        /// <summary>
        /// Gets the raw wire data (framed with delimiters, escapes, and checksum).
        /// </summary>
        public byte[] WireData { get; }

        /// <summary>
        /// Gets a value indicating whether the response checksum was valid.
        /// </summary>
        public bool ChecksumOk { get; }

        /// <summary>
        /// The payload is kept even when the checksum failed, so corrupted responses can still be
        /// inspected.
        /// </summary>
        public PacketResponse(DateTime timestamp, byte[] payloadData, byte[] wireData, bool checksumOk)
        {
            Timestamp = timestamp;
            PayloadData = payloadData;
            WireData = wireData;
            ChecksumOk = checksumOk;
        }

        /// <summary>
        /// Gets a hex representation of the payload data.
        /// </summary>
        public string GetPayloadHex(int maxBytes = 256)
        {
            // Null and empty both give an empty string, with no ellipsis.
            if (PayloadData == null || PayloadData.Length == 0)
                return string.Empty;

            // Only the first maxBytes bytes are shown, and "..." marks the cut.
            int count = Math.Min(maxBytes, PayloadData.Length);
            string text = BitConverter.ToString(PayloadData, 0, count).Replace("-", " ");

            if (PayloadData.Length > maxBytes)
                text += "...";

            return text;
        }

        /// <summary>
        /// Gets a hex representation of the wire data.
        /// </summary>
        public string GetWireHex(int maxBytes = 256)
        {
            if (WireData == null || WireData.Length == 0)
                return string.Empty;

            int count = Math.Min(maxBytes, WireData.Length);
            string text = BitConverter.ToString(WireData, 0, count).Replace("-", " ");

            if (WireData.Length > maxBytes)
                text += "...";

            return text;
        }
    }
}
