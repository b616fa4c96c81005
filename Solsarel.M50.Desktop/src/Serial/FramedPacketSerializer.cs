/*
 * Frames packets for a byte stream: each frame starts and ends with the delimiter, reserved bytes
 * are sent as the escape flag followed by the byte XORed with escapeXor, and a CRC-32 over the
 * payload is appended before the closing delimiter. Serialize builds such a frame from the
 * configuration alone, while AppendReceived runs a Searching, InMessage and Escaped state machine
 * whose state and buffer carry over between calls. Because of that, a frame split across several
 * reads is still reassembled, and one instance serves one incoming stream.
 */
using System.ComponentModel.DataAnnotations;
using System.IO.Hashing;

namespace Solsarel.M50.Desktop.Serial
{
    public class FramedPacketSerializer : IPacketSerializer<ChecksumPacket>
    {
        private byte[] reservedBytes_;
        private byte delimiter_;
        private byte escapeFlag_;
        private byte escapeXor_;

        private List<byte> rxbuffer_;
        private RxState rxstate_;

        public FramedPacketSerializer(byte delimiter, byte escapeFlag, byte escapeXor, byte[] reservedBytes, int bufferSize)
        {
            // The delimiter, escape flag and escapeXor are added to the reserved set unless
            // already listed, so Serialize escapes them too and no byte is listed twice.
            var list = new List<byte>(reservedBytes.Length + 2);
            if (!reservedBytes.Contains(escapeFlag))
            {
                list.Add(escapeFlag);
            }

            if (!reservedBytes.Contains(delimiter))
            {
                list.Add(delimiter);
            }

            if (!reservedBytes.Contains(escapeXor))
            {
                list.Add(escapeXor);
            }

            foreach (var b in reservedBytes)
            {
                list.Add(b);
            }

            reservedBytes_ = list.ToArray();
            delimiter_ = delimiter;
            escapeFlag_ = escapeFlag;
            escapeXor_ = escapeXor;
            // The capacity is the maximum frame length: both overflow checks run before Add, so
            // the list never grows past it.
            rxbuffer_ = new List<byte>(bufferSize);
        }

        public List<ChecksumPacket> AppendReceived(byte[] data)
        {
            var result = new List<ChecksumPacket>();

            foreach (var b in data)
            {
                switch (rxstate_)
                {
                    // Bytes before the first delimiter are discarded; the delimiter itself opens a
                    // frame.
                    case RxState.Searching:
                        if (b == delimiter_)
                        {
                            rxstate_ = RxState.InMessage;
                        }

                        // Ignore the byte, clear the buffer
                        rxbuffer_.Clear();
                        break;
                    case RxState.InMessage:
                        // The flag is not stored; the following byte is unescaped in the Escaped
                        // state.
                        if (b == escapeFlag_)
                        {
                            rxstate_ = RxState.Escaped;
                            continue;
                        }

                        // With three or fewer buffered bytes the delimiter ends nothing and the
                        // bytes are kept, so two adjacent delimiters do not produce an empty
                        // packet.
                        if (b == delimiter_)
                        {
                            // End of message

                            if (rxbuffer_.Count <= 3)
                            {
                                // Not enough data to checksum - keep reading
                                continue;
                            }

                            var data_ = rxbuffer_.ToArray();

                            var crc32 = new Crc32();
                            crc32.Append(data_);

                            // The CRC runs over the whole buffer, trailer included, and the frame
                            // is accepted only when that result equals this fixed constant; the
                            // trailer is never split off and compared on its own.
                            const uint calculatedChecksum = 0x2144DF1C;
                            var foundChecksum = BitConverter.ToUInt32(crc32.GetHashAndReset());
                            if (foundChecksum == calculatedChecksum)
                            {
                                // Accepted packets keep their four trailer bytes, which
                                // PacketDataLength subtracts.
                                var checksumResult = new ChecksumPacket(data_, true);
                                result.Add(checksumResult);
                                rxstate_ = RxState.Searching;
                            }
                            else
                            {
                                // Checksum failed - treat the delimiter as the start of the next packet
                                rxstate_ = RxState.InMessage;
                            }
                            // Cleared on both outcomes so the next frame starts from an empty
                            // buffer.
                            rxbuffer_.Clear();
                            continue;
                        }

                        // On overflow everything up to the next delimiter is dropped, since
                        // Searching discards bytes until one arrives.
                        if (rxbuffer_.Count >= rxbuffer_.Capacity)
                        {
                            // Error - message too long, ignore message and start again
                            rxbuffer_.Clear();
                            rxstate_ = RxState.Searching;
                            continue;
                        }

                        rxbuffer_.Add(b);
                        break;
                    case RxState.Escaped:
                        if (rxbuffer_.Count >= rxbuffer_.Capacity)
                        {
                            // Error - message too long, ignore and start again.
                            rxbuffer_.Clear();
                            rxstate_ = RxState.Searching;
                            continue;
                        }
                        // For example, with escapeXor 0x20 a received 0x5D is stored as 0x7D,
                        // undoing the XOR applied in Serialize.
                        var xorval = (byte)(escapeXor_ ^ b);
                        rxbuffer_.Add(xorval);
                        rxstate_ = RxState.InMessage;
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Produces delimiter, escaped payload, escaped four CRC bytes in the order GetHashAndReset
        /// returns them, then delimiter; the list capacity is only a starting size.
        /// </summary>
        public byte[] Serialize(ChecksumPacket pkt)
        {
            var msg = new List<byte>(pkt.PacketData.Length);

            var crc32 = new Crc32();
            crc32.Append(pkt.PacketData);
            var checksum = crc32.GetHashAndReset();

            msg.Add(delimiter_);
            foreach (var b in pkt.PacketData)
            {
                if (reservedBytes_.Contains(b))
                {
                    msg.Add(escapeFlag_);
                    msg.Add((byte)(escapeXor_ ^ b));
                }
                else
                {
                    msg.Add(b);
                }
            }

            // The checksum bytes are escaped as well, because any of them can equal a reserved
            // byte.
            foreach (var b in checksum)
            {
                if (reservedBytes_.Contains(b))
                {
                    msg.Add(escapeFlag_);
                    msg.Add((byte)(escapeXor_ ^ b));
                }
                else
                {
                    msg.Add(b);
                }
            }

            msg.Add(delimiter_);
            return msg.ToArray();
        }

        private enum RxState
        {
            Searching,
            InMessage,
            Escaped
        }
    }
}
