/*
 * Pairs a packet's bytes with a flag saying whether its checksum matched.
 */
namespace Solsarel.M50.Desktop.Serial
{
    public class ChecksumPacket
    {
        public byte[] PacketData { get; }

        public bool ChecksumOk { get; }

        /// <summary>
        /// Assumes a four-byte CRC trailer at the end, as received frames keep it; 10 bytes give 6.
        /// </summary>
        public int PacketDataLength => PacketData.Length - 4;

        public ChecksumPacket(byte[] packetData, bool checksumOk)
        {
            PacketData = packetData;
            ChecksumOk = checksumOk;
        }
    }
}
