using Microsoft.Extensions.Logging.Abstractions;
using Solsarel.Industrial.Bus.Drivers;
using Solsarel.Industrial.Bus.Serial;

namespace Solsarel.Tests.Bus;

/// <summary>
/// The drive service against the program's own simulator, wired as the application does.
/// </summary>
public class Cs9010ServiceSimulatorTests
{
    static async Task<Cs9010Service> ConnectToSimulatorAsync()
    {
        var simulator = new SimulatedPacketEndpoint(new FramedPacketSerializer(0xFE, 0xFD, 0xAA, [], 2048));
        var transactions = new PacketTransactionEndpoint<ChecksumPacket>(
            simulator, packet => packet.PacketData.Length > 0 ? packet.PacketData[0] : (byte)0);
        var service = new Cs9010Service(transactions, NullLogger<Cs9010Service>.Instance);
        await transactions.ConnectAsync(1000);
        await WaitForReadyAsync(service);
        return service;
    }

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

        Assert.Equal(0, await service.TryWriteObjectAsync(Cs9010ObjectIndex.EncoderCalibrationOffset, -1234));
        var (response, value) = await service.TryReadObjectAsync(Cs9010ObjectIndex.EncoderCalibrationOffset);
        Assert.Equal(0, response);
        Assert.Equal(-1234, (int)value);

        Assert.Equal(0, await service.TryReadProcessDataAsync(200));
        Assert.Equal(-1234, service.ProcessData.EncoderCalibrationOffsetCounts);
    }

    [Fact]
    public async Task CommunicationTestEchoMatches()
    {
        var service = await ConnectToSimulatorAsync();
        byte[] testData = [0, 0, 0xFE, 0xFD, 0x01, 0x02];

        var (heard, match, _) = await service.TryCommunicationTestAsync(testData);

        Assert.True(heard);
        Assert.True(match);
    }
}
