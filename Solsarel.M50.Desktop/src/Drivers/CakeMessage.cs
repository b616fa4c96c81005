/*
 * Wraps an outgoing payload with its timeout, a mutable send count and a completion source that
 * resolves to a ChecksumPacket; the packet id is read from byte 0 and the message type from byte
 * 1.
 */
using Solsarel.M50.Desktop.Serial;
using System.Diagnostics.Tracing;

namespace Solsarel.M50.Desktop.Drivers
{
    public class CakeMessage
    {
        public CakeMessageType MessageType
        {
            get
            {
                // Payloads shorter than two bytes report None rather than failing on the index; an
                // empty payload also gives packet id 0.
                if (Data.Length > 1)
                {
                    return (CakeMessageType)Data[1];
                }
                return CakeMessageType.None;
            }
        }

        public byte PacketId
        {
            get
            {
                if (Data.Length > 0)
                {
                    return Data[0];
                }
                return 0;
            }
        }
        public byte[] Data { get; }

        public int SentCount { get; set; } = 0;

        public int TimeoutMs { get; }

        public TaskCompletionSource<ChecksumPacket> TaskCompletionSource { get; } = new TaskCompletionSource<ChecksumPacket>();

        public CakeMessage(byte[] data, int timeoutMs)
        {
            Data = data;
            TimeoutMs = timeoutMs;
        }
    }
}
