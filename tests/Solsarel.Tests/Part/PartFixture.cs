/*
 * Builds the part stack the way the tests need it: a simulated packet endpoint wrapped in a
 * transaction endpoint, the Cs9010Service on top of that, then BendProgramController and
 * TubeController, with tube files stored as indented JSON in a temp folder of its own. StartAsync
 * does the wiring and, by default, connects and waits for Ready. ConnectAsync relies on the
 * transaction endpoint that StartAsync assigns. Library services are proxies that throw on any
 * call, so a test that reaches the library fails at once. Dispose deletes the folder.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Solsarel.Core.Files;
using Solsarel.Industrial.Bus.Drivers;
using Solsarel.Industrial.Bus.Serial;
using Solsarel.M50.Desktop.Bender;
using Solsarel.Core;
using Solsarel.Core.Parsing;
using Solsarel.M50.Desktop.Tech;
using Solsarel.M50.Desktop.ViewModels;
using Solsarel.M50.Desktop.ViewModels.Bender;
using Solsarel.M50.Desktop.ViewModels.Dialogs;
using Solsarel.Tests.Library;

namespace Solsarel.Tests.Part;

/// <summary>
/// The part controller as App builds it, on the simulated drive, with a library that holds
/// nothing (parts here name no material, profile or die set, so the library is never asked).
/// </summary>
public sealed class PartFixture : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so each fixture gets its own folder and
    /// tests running side by side never share files.
    /// </summary>
    public string Directory { get; } = Path.Combine(Path.GetTempPath(), "solsarel-part-" + Guid.NewGuid().ToString("N"));
    public Cs9010Service Drive { get; private set; } = null!;
    public BendProgramController BendProgramController { get; private set; } = null!;
    public TubeController TubeController { get; private set; } = null!;
    public IFileService FileService { get; }
    public IFileSerializationHandler<Tube> TubeFiles { get; }

    public PartFixture()
    {
        System.IO.Directory.CreateDirectory(Directory);
        // Rooting the file service here keeps every file the part code writes inside the fixture's
        // folder.
        FileService = new LinuxFileService(NullLogger<LinuxFileService>.Instance) { RootPath = Directory };
        TubeFiles = new JsonSerializationFileHandler<Tube>(new JsonSerializerOptions { WriteIndented = true }, FileService);
    }

    /// <param name="connect">False leaves the drive unconnected until <see cref="ConnectAsync"/>.</param>
    public static async Task<PartFixture> StartAsync(bool connect = true)
    {
        var fixture = new PartFixture();
        var simulator = new SimulatedPacketEndpoint(new FramedPacketSerializer(0xFE, 0xFD, 0xAA, [], 2048));
        // Responses are matched to requests by the first byte of each packet's data.
        fixture._transactions = new PacketTransactionEndpoint<ChecksumPacket>(simulator, p => p.PacketData[0]);
        // Each object takes the one built just before it, so this order is required.
        fixture.Drive = new Cs9010Service(fixture._transactions, NullLogger<Cs9010Service>.Instance);
        fixture.BendProgramController = new BendProgramController(fixture.Drive);
        fixture.TubeController = new TubeController(fixture.TubeFiles, EmptyLibrary<IMaterialService>(),
            EmptyLibrary<IMaterialProfileService>(), EmptyLibrary<IDieSetService>(), fixture.BendProgramController);
        // Passing false lets a test hand over a bend before the drive exists on the bus.
        if (connect)
            await fixture.ConnectAsync();
        return fixture;
    }

    /// <summary>
    /// Set only by StartAsync, so ConnectAsync is meant for fixtures made through StartAsync.
    /// </summary>
    PacketTransactionEndpoint<ChecksumPacket> _transactions = null!;

    public async Task ConnectAsync()
    {
        await _transactions.ConnectAsync(1000);
        // Polls every 10 ms for up to ten seconds. On timeout it returns without throwing, and the
        // caller's next assertion shows the failure.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (Drive.ConnectionState != Cs9010ConnectionState.Ready && DateTime.UtcNow < deadline)
            await Task.Delay(10);
    }

    public async Task<int> ReadDriveAsync(Cs9010ObjectIndex index)
    {
        // A non-zero response fails the test here, so callers only ever see a value that was
        // actually read.
        var (response, value) = await Drive.TryReadObjectAsync(index);
        Assert.Equal(0, response);
        return (int)value;
    }

    /// <summary>The drive's program target once it is the expected one, or after two seconds.</summary>
    public async Task<int> WaitForTargetAsync(int expected)
    {
        var target = 0;
        // Up to 100 reads 20 ms apart, about two seconds. Because target starts at 0, an expected
        // value of 0 skips the loop and returns 0 without reading the drive.
        for (var i = 0; i < 100 && target != expected; i++)
        {
            await Task.Delay(20);
            target = await ReadDriveAsync(Cs9010ObjectIndex.ProgramTarget);
        }
        // Returns the last value read, so the caller's Assert.Equal prints the actual target when
        // it times out.
        return target;
    }

    /// <summary>The Part > Bends tab with its children, wired as App builds it, on this drive.</summary>
    public TubeBendsVm NewBendsVm(TubeController controller, PartDialogs dialogs, TubeBendSelectVm select, IFactory<AdjustDialogVm> adjust)
    {
        // The bend view and the status view share one formatter.
        var formatter = new PlainFormatter();
        return new TubeBendsVm(controller, dialogs,
            new TubeBendVm(controller, dialogs, null!, new CalculatorParser(), formatter, null!, new Factory<DieSetSelectionSummaryVm>(() => new())),
            new BenderStatusVm(Drive, BendProgramController, controller, formatter), select, adjust);
    }

    /// <summary>
    /// For example, NewTube("Rail", 10, 20) gives bend 1 at 10° with length 100 and bend 2 at 20°
    /// with length 200. With no angles, the bend list is empty.
    /// </summary>
    public static Tube NewTube(string name, params double[] bendAngles) => new()
    {
        Name = name,
        Bends = bendAngles.Select((angle, i) => new TubeBend { BendNumber = i + 1, BendAngleDegrees = angle, Length = 100 * (i + 1) }).ToList()
    };

    /// <summary>
    /// DispatchProxy.Create requires T to be an interface.
    /// </summary>
    public static T EmptyLibrary<T>() where T : class => DispatchProxy.Create<T, EmptyLibraryProxy>();

    public class EmptyLibraryProxy : DispatchProxy
    {
        /// <summary>
        /// Any member call, property getters included, throws, and the message names the member
        /// that was called.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            throw new InvalidOperationException($"The library was asked for {targetMethod?.Name}");
    }

    public void Dispose()
    {
        // Only IOException is swallowed, so a folder still in use doesn't fail the test, while
        // other errors still surface.
        try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { }
    }
}
