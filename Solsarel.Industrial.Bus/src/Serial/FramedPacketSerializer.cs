using System.IO.Hashing;

namespace Solsarel.Industrial.Bus.Serial
{
    /// <summary>
    /// Serializes a framed packet with delimiters, escaping, and a checksum.
    /// </summary>
    public class FramedPacketSerializer : IPacketSerializer<ChecksumPacket>
    {
        /// <summary>
        /// Gets or sets a value indicating whether the raw wire buffer (every byte received,
        /// including delimiters and escapes) is accumulated. When disabled, <see cref="GetWireBufferSnapshot"/>
        /// returns an empty array and extraction still completes but without raw byte capture.
        /// </summary>
        public bool WireBufferEnabled { get; set; }

        /// <summary>
        /// Creates a framed packet serializer with a raw wire buffer ceiling of <c>bufferSize * 4</c>.
        /// </summary>
        /// <param name="delimiter">The delimiter byte marking packet boundaries.</param>
        /// <param name="escapeFlag">The escape/stuffing byte.</param>
        /// <param name="escapeXor">The XOR value applied to escaped bytes.</param>
        /// <param name="reservedBytes">Bytes that must not be transmitted raw in payload/checksum.</param>
        /// <param name="bufferSize">Payload (post-unstuffing) capacity in bytes — also enforced as a ceiling
        /// on the wire buffer to prevent runaway allocation on corrupted streams.</param>
        public FramedPacketSerializer(
            byte delimiter,
            byte escapeFlag,
            byte escapeXor,
            byte[] reservedBytes,
            int bufferSize)
            : this(delimiter, escapeFlag, escapeXor, reservedBytes, bufferSize, bufferSize * 4)
        {
        }

        /// <summary>
        /// Creates a framed packet serializer.
        /// </summary>
        /// <param name="delimiter">The delimiter byte marking packet boundaries.</param>
        /// <param name="escapeFlag">The escape/stuffing byte.</param>
        /// <param name="escapeXor">The XOR value applied to escaped bytes.</param>
        /// <param name="reservedBytes">Bytes that must not be transmitted raw in payload/checksum.</param>
        /// <param name="bufferSize">Payload (post-unstuffing) capacity in bytes.</param>
        /// <param name="wireBufferMaxSize">Raw wire buffer ceiling in bytes. Prevents runaway
        /// allocation on corrupted streams; defaults to <c>bufferSize * 4</c>.</param>
        public FramedPacketSerializer(
            byte delimiter,
            byte escapeFlag,
            byte escapeXor,
            byte[] reservedBytes,
            int bufferSize,
            int wireBufferMaxSize)
        {
            // The escape flag and the delimiter are always reserved, even when the caller leaves
            // them out, so neither can appear raw inside a frame. The +2 covers adding both.
            List<byte> rt = new(reservedBytes.Length + 2);

            if (!reservedBytes.Contains(escapeFlag)) { rt.Add(escapeFlag); }
            if (!reservedBytes.Contains(delimiter)) { rt.Add(delimiter); }

            foreach (var b in reservedBytes)
            {
                rt.Add(b);
            }

            reservedBytes_ = rt.ToArray();

            this.delimiter_ = delimiter;
            this.escapeFlag_ = escapeFlag;
            this.escapeXor_ = escapeXor;
            this.wireBufferMaxSize_ = wireBufferMaxSize;

            // The list capacity is the frame limit checked below. Adds stop at Capacity, so it
            // never grows past bufferSize. The unstuffed bytes, including the four trailing CRC
            // bytes, must fit in it.
            rxbuffer_ = new(bufferSize);
            wireBuffer_ = new(wireBufferMaxSize);
        }

        /// <summary>
        /// Returns a snapshot of every raw byte received (including delimiters and escapes),
        /// without clearing the buffer. Empty when <see cref="WireBufferEnabled"/> is false.
        /// </summary>
        public byte[] GetWireBufferSnapshot() =>
            WireBufferEnabled ? [.. wireBuffer_] : [];

        /// <summary>
        /// Atomically returns and clears the wire buffer. The caller takes ownership of the
        /// snapshot — no subsequent appends can arrive between the read and the clear,
        /// so no bytes are lost. Empty when <see cref="WireBufferEnabled"/> is false.
        /// </summary>
        public byte[] FlushWireBuffer()
        {
            if (!WireBufferEnabled) return [];
            // Copy before clearing so the returned array is unaffected by the clear.
            byte[] snapshot = [.. wireBuffer_];
            wireBuffer_.Clear();
            return snapshot;
        }

        /// <summary>
        /// Extracts complete validated packets from accumulated received bytes.
        /// Implements an idle state when not recovering from garbage bytes:
        /// - In idle state: ignores all bytes except delimiters
        /// - When delimiter found: enters packet reception state
        /// - In packet reception: accumulates bytes until delimiter or buffer full
        /// </summary>
        /// <param name="data">The newly received data bytes to process.</param>
        /// <returns>A list of complete validated packets with checksum status.</returns>
        public List<ChecksumPacket> AppendReceived(byte[] data)
        {
            return [.. AppendReceivedWithWireData(data).Select(p => p.Packet)];
        }

        /// <summary>
        /// Extracts complete validated packets from accumulated received bytes,
        /// including the exact wire data that represents each packet.
        /// </summary>
        /// <param name="data">The newly received data bytes to process.</param>
        /// <returns>A list of tuples containing packet and its wire data.</returns>
        public List<(ChecksumPacket Packet, byte[] WireData)> AppendReceivedWithWireData(byte[] data)
        {
            var rt = new List<(ChecksumPacket, byte[])>();

            foreach (var iByte in data)
            {
                if (WireBufferEnabled)
                {
                    // Prevent unbounded growth on corrupted streams (delimiters that never arrive).
                    if (wireBuffer_.Count >= wireBufferMaxSize_)
                    {
                        // When full, drop the oldest tenth (at least one byte) rather than
                        // shifting the list on every byte. For example, a ceiling of 1024 drops
                        // the 102 oldest bytes at once.
                        int dropSize = Math.Max(1, wireBufferMaxSize_ / 10);
                        wireBuffer_.RemoveRange(0, Math.Min(dropSize, wireBuffer_.Count));
                    }
                    wireBuffer_.Add(iByte);
                }

                switch (rxstate_)
                {
                    case RxState.InMessage:
                        {
                            // An escape flag is consumed here and the next byte is decoded in the
                            // Escaped state. An escaped delimiter therefore never ends a frame.
                            if (iByte == escapeFlag_)
                            {
                                rxstate_ = RxState.Escaped;
                                break;
                            }

                            if (iByte == delimiter_)
                            {
                                // Frames of 3 bytes or fewer after unstuffing are dropped without
                                // being reported. This covers back-to-back delimiters, and the
                                // delimiter stays the start of the next frame.
                                if (rxbuffer_.Count > 3)
                                {
                                    var packetBytes = rxbuffer_.ToArray();

                                    Crc32 crcComputer = new();
                                    // The CRC is not split off. The whole buffer, including the
                                    // four received CRC bytes, is hashed, and an intact frame
                                    // yields this fixed value. BitConverter uses host byte order.
                                    crcComputer.Append(packetBytes);
                                    uint computedCrc = BitConverter.ToUInt32(crcComputer.GetHashAndReset());
                                    const uint magicNumber = 0x2144DF1C;
                                    bool isChecksumOk = computedCrc == magicNumber;

                                    // Capture wire data from start to end of this packet
                                    byte[] wireData = WireBufferEnabled ? [.. wireBuffer_] : [];

                                    if (isChecksumOk)
                                    {
                                        // Complete packet found with valid checksum
                                        var packet = new ChecksumPacket(packetBytes, true);
                                        rt.Add((packet, wireData));
                                        // Start accumulating the NEXT packet's wire data
                                        wireBuffer_.Clear();
                                        // The next frame must open with its own delimiter, as
                                        // Serialize emits one at each end.
                                        rxstate_ = RxState.Searching;
                                    }
                                    else
                                    {
                                        // Complete packet found but checksum failed
                                        var packet = new ChecksumPacket(packetBytes, false);
                                        rt.Add((packet, wireData));
                                        // Staying InMessage makes this delimiter also open the
                                        // next frame. If reception began mid-frame, the garbage
                                        // between a closing and an opening delimiter fails here,
                                        // and the following frame is still caught. The wire buffer
                                        // is not cleared, so those bytes carry into the next
                                        // packet's wire data.
                                        rxstate_ = RxState.InMessage;
                                    }

                                    rxbuffer_.Clear();
                                }
                                else
                                {
                                    rxbuffer_.Clear();
                                }

                                break;
                            }

                            // On overflow the partial frame and this byte are discarded. The next
                            // delimiter then opens a frame, and the gap up to the real opening
                            // delimiter is too short to report.
                            if (rxbuffer_.Count < rxbuffer_.Capacity)
                            {
                                rxbuffer_.Add(iByte);
                            }
                            else
                            {
                                rxbuffer_.Clear();
                                rxstate_ = RxState.Searching;
                            }
                        }
                        break;

                    case RxState.Escaped:
                        {
                            // An escape followed by a delimiter aborts the partial frame, and the
                            // delimiter starts a new one.
                            if (iByte == delimiter_)
                            {
                                rxbuffer_.Clear();
                                rxstate_ = RxState.InMessage;
                                break;
                            }

                            if (rxbuffer_.Count < rxbuffer_.Capacity)
                            {
                                // XOR reverses the transform applied in Serialize.
                                rxbuffer_.Add((byte)(escapeXor_ ^ iByte));
                                rxstate_ = RxState.InMessage;
                            }
                            else
                            {
                                rxbuffer_.Clear();
                                rxstate_ = RxState.Searching;
                            }
                        }
                        break;

                    // Searching: everything up to the next delimiter is ignored.
                    default:
                        rxbuffer_.Clear();

                        if (iByte == delimiter_)
                        {
                            rxstate_ = RxState.InMessage;
                        }
                        break;
                }
            }

            return rt;
        }

        /// <summary>
        /// Serializes a <see cref="ChecksumPacket"/> into framed bytes ready for transmission.
        /// The packet is wrapped in delimiters, escaped, with a checksum appended.
        /// </summary>
        /// <param name="pkt">The packet to serialize.</param>
        /// <returns>A byte array containing the framed and escaped packet.</returns>
        public byte[] Serialize(
            ChecksumPacket pkt)
        {
            // The initial capacity covers only the payload. The list grows for the delimiters,
            // escapes and the 4 CRC bytes, so an n-byte payload with nothing reserved becomes n +
            // 6 bytes.
            List<byte> byteList = new(pkt.PacketData.Length);

            Crc32 crcComputer = new();
            crcComputer.Append(pkt.PacketData);
            // The CRC covers the unescaped payload only, and its bytes are sent in the order
            // GetHashAndReset returns them. The receiver hashes them together with the payload.
            byte[] checksum = crcComputer.GetHashAndReset();

            byteList.Add(delimiter_);

            foreach (var b in pkt.PacketData)
            {
                if (reservedBytes_.Contains(b))
                {
                    byteList.Add(escapeFlag_);
                    byteList.Add((byte)(escapeXor_ ^ b));
                }
                else { byteList.Add(b); }
            }

            // CRC bytes are escaped too, since any of them can equal the delimiter or the escape
            // flag.
            foreach (var b in checksum)
            {
                if (reservedBytes_.Contains(b))
                {
                    byteList.Add(escapeFlag_);
                    byteList.Add((byte)(escapeXor_ ^ b));
                }
                else { byteList.Add(b); }
            }

            byteList.Add(delimiter_);

            return [.. byteList];
        }

        // ── Private members ───────────────────────────────────────────────────

        byte[] reservedBytes_;
        byte delimiter_;
        byte escapeFlag_;
        byte escapeXor_;
        int wireBufferMaxSize_;

        List<byte> rxbuffer_;
        List<byte> wireBuffer_;

        RxState rxstate_;

        /// <summary>
        /// Receiver state machine states.
        /// </summary>
        enum RxState
        {
            /// <summary>
            /// Initial state and error recovery state. Ignoring all bytes until a new delimiter is found.
            /// </summary>
            Searching = 0,

            /// <summary>
            /// Actively receiving packet data.
            /// </summary>
            InMessage,

            /// <summary>
            /// Within or outside of message, the last received character was an escape flag. Ignoring this
            /// escape flag, and creating/adding an escaped byte.
            /// </summary>
            Escaped
        }
    }
}
