/*
 * Checks the framed serializer both ways: payload bytes that match the reserved values given to
 * the constructor are escaped on the wire, and parsing the received frame recovers the payload
 * with its checksum marked good, or marked bad when a bit in the frame is flipped.
 */
using Solsarel.Industrial.Bus.Serial;

namespace Solsarel.Tests.Bus;

public class FramedPacketSerializerTests
{
    static FramedPacketSerializer Create() => new(0x7E, 0x7D, 0x20, [0x11, 0x13], 256);

    [Fact]
    public void PayloadWithReservedBytesRoundTripsWithCheckedCrc()
    {
        var serializer = Create();
        // The payload includes 0x7E, 0x7D and 0x11, the same values passed to the constructor in
        // Create.
        byte[] payload = [0x01, 0x7E, 0x7D, 0x11, 0x42];

        var wire = serializer.Serialize(new ChecksumPacket(payload, true));

        // With the first and last byte skipped, no 0x7E is left inside the frame, so the payload's
        // 0x7E was rewritten.
        Assert.DoesNotContain((byte)0x7E, wire[1..^1]);
        var packet = Assert.Single(serializer.AppendReceived(wire));
        Assert.True(packet.ChecksumOk);
        // PacketData can be longer than the payload, so only its first PacketDataLength bytes are
        // compared.
        Assert.Equal(payload, packet.PacketData[..packet.PacketDataLength]);
    }

    [Fact]
    public void CorruptedFrameIsReportedWithFailedChecksum()
    {
        var serializer = Create();
        var wire = serializer.Serialize(new ChecksumPacket([0x01, 0x02, 0x03], true));
        // XOR with 0x40 flips one bit of the third wire byte; the frame still parses as one
        // packet, but its checksum no longer matches.
        wire[2] ^= 0x40;

        var packet = Assert.Single(serializer.AppendReceived(wire));
        Assert.False(packet.ChecksumOk);
    }
}
