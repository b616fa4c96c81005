namespace Solsarel.Industrial.Bus.Drivers
{
    /// <summary>
    /// Represents a CAKE V2 request with pre-serialized data.
    /// Passed across the queuing boundary to the serial thread for timing control.
    /// </summary>
    public class CakeMessage
    {
        /// <summary>Gets the request type based on the command code (PacketData[1]).</summary>
        public CakeMessageType MessageType
        {
            get
            {
                // With fewer than two bytes there is no command byte, so None is reported.
                if (Data.Length <= 1)
                    return CakeMessageType.None;

                var commandByte = Data[1];
                // The byte is cast without a range check, so an unlisted command code gives an
                // unnamed enum value.
                return (CakeMessageType)commandByte;
            }
        }

        /// <summary>Packet identifier (PacketData[0]) used to match the response frame.</summary>
        public byte PacketId
        {
            get
            {
                // An empty payload reports 0, which cannot be told apart from a real packet id of
                // 0.
                if (Data.Length == 0)
                    return 0;

                return Data[0];
            }
        }

        /// <summary>Pre-serialized complete payload bytes for the request.</summary>
        public byte[] Data { get; }

        /// <summary>Timeout in milliseconds to wait for the response.</summary>
        public int TimeoutMs { get; }

        /// <summary>
        /// Optional caller-supplied identifier carried through the dispatch chain.
        /// Supplied by the domain driver and forwarded so that subscribers can associate
        /// this message with the driver's own context without shared mutable state.
        /// Null when not set by the caller.
        /// </summary>
        public string? CallerTag { get; }

        /// <summary>
        /// Initializes a new instance of the CakeMessage class.
        /// </summary>
        /// <param name="data">Pre-serialized complete payload bytes. Must include packetId in PacketData[0].</param>
        /// <param name="timeoutMs">Timeout in milliseconds to wait for the response.</param>
        /// <param name="callerTag">Optional caller context identifier, carried through to event subscribers.</param>
        public CakeMessage(byte[] data, int timeoutMs, string? callerTag = null)
        {
            // The array is stored as given, without a null check or copy. A null array makes
            // PacketId and MessageType throw.
            Data = data;
            TimeoutMs = timeoutMs;
            CallerTag = callerTag;
        }
    }
}
