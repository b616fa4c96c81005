/*
 * Drives the drive service against the in-process simulator, wired in the same layers the
 * application uses. Each test builds a fresh simulator, wraps it in a transaction endpoint keyed
 * by the first payload byte, and waits for the service to report Ready. The tests then cover
 * object writes and reads, process data, the echo test, bend programs and a trace-log download.
 * ShortProcessDataEndpoint sits between the simulator and the service and cuts process-data
 * replies short, to show that the service rejects them.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Solsarel.Industrial.Bus.Drivers;
using Solsarel.Industrial.Bus.Serial;
using Solsarel.M50.Desktop.Bender;
using Solsarel.M50.Desktop.Drivers;

namespace Solsarel.Tests.Bus;

/// <summary>
/// The drive service against the program's own simulator, wired as the application does.
/// </summary>
public class Cs9010ServiceSimulatorTests
{
    /// <summary>
    /// Passing an endpoint lets a test put a wrapper in place of the plain simulator; otherwise a
    /// new simulator is built with its own serializer. The transaction layer must be connected
    /// before the wait, or the service could never reach Ready.
    /// </summary>
    static async Task<Cs9010Service> ConnectToSimulatorAsync(IPacketEndpoint<ChecksumPacket>? endpoint = null)
    {
        var simulator = endpoint ?? new SimulatedPacketEndpoint(new FramedPacketSerializer(0xFE, 0xFD, 0xAA, [], 2048));
        // The key selector reads byte 0 of each payload, and an empty payload falls back to 0 so
        // the selector never indexes past the end.
        var transactions = new PacketTransactionEndpoint<ChecksumPacket>(
            simulator, packet => packet.PacketData.Length > 0 ? packet.PacketData[0] : (byte)0);
        var service = new Cs9010Service(transactions, NullLogger<Cs9010Service>.Instance);
        await transactions.ConnectAsync(1000);
        await WaitForReadyAsync(service);
        return service;
    }

    /// <summary>
    /// Polls every 10 ms for up to 10 s and returns quietly on timeout, so a service that never
    /// becomes Ready only shows up in the caller's later assertions.
    /// </summary>
    static async Task WaitForReadyAsync(Cs9010Service service)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (service.ConnectionState != Cs9010ConnectionState.Ready && DateTime.UtcNow < deadline)
            await Task.Delay(10);
    }

    [Fact]
    public async Task ServiceInitialisesToReadyAndReadsFirmwareVersion()
    {
        var service = await ConnectToSimulatorAsync();

        Assert.Equal(Cs9010ConnectionState.Ready, service.ConnectionState);
        Assert.True(service.Initialized);
        Assert.Equal("1.5.0", service.ObjectDictionary.GetFirmwareVersionString());
    }

    [Fact]
    public async Task WrittenObjectIsReadBackAndCarriedInProcessData()
    {
        var service = await ConnectToSimulatorAsync();

        // A response of 0 is the success code for both the write and the read-back; the value is
        // signed, so -1234 also checks that the sign survives.
        Assert.Equal(0, await service.TryWriteObjectAsync(Cs9010ObjectIndex.EncoderCalibrationOffset, -1234));
        var (response, value) = await service.TryReadObjectAsync(Cs9010ObjectIndex.EncoderCalibrationOffset);
        Assert.Equal(0, response);
        Assert.Equal(-1234, (int)value);

        // Reading process data afterwards shows that the written offset also appears in the
        // periodic data, not only in the object read.
        Assert.Equal(0, await service.TryReadProcessDataAsync(200));
        Assert.Equal(-1234, service.ProcessData.EncoderCalibrationOffsetCounts);
    }

    [Fact]
    public async Task ProcessDataReplyEndingAfterTheStatusWordIsNotRead()
    {
        var service = await ConnectToSimulatorAsync(new ShortProcessDataEndpoint());

        // A process-data reply that is too short yields -1 rather than a partly filled
        // ProcessData.
        Assert.Equal(-1, await service.TryReadProcessDataAsync(200));
    }

    /// <summary>
    /// The simulator, with its process-data replies ending after the status word (8 bytes, no mask).
    /// </summary>
    sealed class ShortProcessDataEndpoint : IPacketEndpoint<ChecksumPacket>
    {
        readonly SimulatedPacketEndpoint _simulator = new(new FramedPacketSerializer(0xFE, 0xFD, 0xAA, [], 2048));

        /// <summary>
        /// Each simulator packet is forwarded. When payload byte 1 equals the ReadProcessData
        /// message type, only the first 8 payload bytes are kept and the original wire data is
        /// reused; every other packet passes through unchanged. This relies on each reply having a
        /// byte at index 1.
        /// </summary>
        public ShortProcessDataEndpoint() => _simulator.PacketReceived += (_, e) => PacketReceived?.Invoke(this,
            e.Packet.PacketData[1] == (byte)CakeMessageType.ReadProcessData
                ? new(new ChecksumPacket(e.Packet.PacketData[..8], true), e.WireData) : e);

        public event EventHandler<PacketWithWireData<ChecksumPacket>>? PacketReceived;
        /// <summary>
        /// Subscribers are attached to the simulator itself, so the event's sender is the simulator
        /// and not this wrapper.
        /// </summary>
        public event EventHandler<bool>? ConnectionStatusChanged
        {
            add => _simulator.ConnectionStatusChanged += value;
            remove => _simulator.ConnectionStatusChanged -= value;
        }
        public bool Connected => _simulator.Connected;
        public bool WireBufferEnabled { get => _simulator.WireBufferEnabled; set => _simulator.WireBufferEnabled = value; }
        /// <summary>
        /// These members, and the ones below, delegate straight to the simulator; only
        /// PacketReceived behaves differently.
        /// </summary>
        public byte[] Send(ChecksumPacket data) => _simulator.Send(data);
        public void SendRaw(byte[] data) => _simulator.SendRaw(data);
        public byte[] GetWireBufferSnapshot() => _simulator.GetWireBufferSnapshot();
        public byte[] FlushWireBuffer() => _simulator.FlushWireBuffer();
        public Task ConnectAsync(int mstimeout) => _simulator.ConnectAsync(mstimeout);
        public Task DisconnectAsync() => _simulator.DisconnectAsync();
    }

    [Fact]
    public async Task CommunicationTestEchoMatches()
    {
        var service = await ConnectToSimulatorAsync();
        // The payload holds the same byte values that are passed first and second to
        // FramedPacketSerializer, so a matching echo shows that payload bytes with those values
        // survive the framing.
        byte[] testData = [0, 0, 0xFE, 0xFD, 0x01, 0x02];

        var (heard, match, _) = await service.TryCommunicationTestAsync(testData);

        Assert.True(heard);
        Assert.True(match);
    }

    [Fact]
    public async Task PumpStaysOnWhenTheBendIsSentAgain()
    {
        var service = await ConnectToSimulatorAsync();
        var bends = new BendProgramController(service);

        // The motor is switched on before any bend, so the check below is about the second program
        // leaving it on.
        Assert.Equal(0, await service.TrySetMotorState(true));
        // The two programs differ only in their second argument (45, then 30), so the second run
        // resends the same kind of bend.
        Assert.Equal(0, await bends.RunAsync(new BendProgram(1, 45, 2.5, 0)));
        Assert.Equal(0, await bends.RunAsync(new BendProgram(1, 30, 2.5, 0)));

        Assert.Equal(0, await service.TryReadProcessDataAsync(200));
        Assert.True(service.ProcessData.MotorOn);
    }

    [Fact]
    public async Task DownloadedTraceHoldsTheSamplesRecordedWhileTheSpindleMoved()
    {
        var service = await ConnectToSimulatorAsync();
        await service.TrySetMotorState(true);
        Assert.Equal(0, await service.TryArmLog());
        await service.TryWriteObjectAsync(Cs9010ObjectIndex.ProgramTarget, 20);
        await service.TryWriteEnable(true);

        // Eight counts an exchange: 8, 16, 20, then the exchange that finds it stopped ends the log.
        for (var i = 0; i < 5; i++)
            Assert.Equal(0, await service.TryReadProcessDataAsync(200));
        // Only the status code and the file bytes are used; the middle element is discarded.
        var (code, _, data) = await service.DownloadFileAsync("trace_log");

        Assert.Equal(0, code);
        var entries = Cs9010TraceLogEntry.ParseEntriesFromFile(data);
        Assert.Equal([8, 16, 20, 20], entries.Select(e => e.SpindlePosition));
        // Each error is the target 20 minus the position: 20−8=12, 20−16=4, then 0 once the
        // spindle reaches the target.
        Assert.Equal([12, 4, 0, 0], entries.Select(e => e.SpindleError));
    }
}
