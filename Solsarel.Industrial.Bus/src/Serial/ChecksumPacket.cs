namespace Solsarel.Industrial.Bus.Serial
{
    /// <summary>
    /// Represents a packet with associated checksum validation status.
    /// Packet data excludes the delimiter and checksum bytes.
    /// </summary>
    /// <param name="packetData">The packet data (excludes delimiters and checksum).</param>
    /// <param name="checksumOk">Indicates whether the packet checksum is valid.</param>
    public class ChecksumPacket(
        byte[] packetData,
        bool checksumOk)
    {
        /// <summary>
        /// Gets the raw packet data, excluding the leading and trailing delimiter bytes.
        /// This data has had its checksum removed but checksum validation status is stored
        /// in <see cref="ChecksumOk"/>.
        /// </summary>
        public byte[] PacketData { get; } = packetData;

        /// <summary>
        /// Gets a value indicating whether the received packet's checksum was verified successfully.
        /// </summary>
        public bool ChecksumOk { get; } = checksumOk;

        /// <summary>
        /// Gets the effective length of the packet data.
        /// </summary>
        public int PacketDataLength => PacketData.Length - 4;
    }
}
