using Microsoft.Extensions.Logging.Abstractions;
using Solsarel.Industrial.Bus.Drivers;
using Solsarel.Industrial.Bus.Serial;

namespace Solsarel.Tests.Diagnostics;

/// <summary>
/// The drive service on the program's simulator, wired as App.Services.cs does, with packet capture
/// subscribed.
/// </summary>
public sealed class SimulatedDrive
{
    public SimulatedPacketEndpoint Simulator { get; } =
        new(new FramedPacketSerializer(0xFE, 0xFD, 0xAA, [], 2048));
    public PacketCaptureService Capture { get; } = new();
    public Cs9010Service Service { get; }
    readonly PacketTransactionEndpoint<ChecksumPacket> _transactions;

    SimulatedDrive()
    {
        _transactions = new PacketTransactionEndpoint<ChecksumPacket>(Simulator, p => p.PacketData[0]);
        Capture.SubscribeTo(_transactions);
        Service = new Cs9010Service(_transactions, NullLogger<Cs9010Service>.Instance);
    }

    public static async Task<SimulatedDrive> StartAsync()
    {
        var drive = new SimulatedDrive();
        await drive._transactions.ConnectAsync(1000);
        Assert.True(await Until(() => drive.Service.ConnectionState == Cs9010ConnectionState.Ready));
        return drive;
    }

    /// <summary>
    /// Polls the condition for up to five seconds, yielding between polls (so posted UI work runs
    /// in Avalonia tests).
    /// </summary>
    public static async Task<bool> Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!condition() && DateTime.UtcNow < deadline)
            await Task.Delay(10);
        return condition();
    }
}
