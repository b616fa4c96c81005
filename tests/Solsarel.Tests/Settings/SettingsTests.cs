/*
 * Exercises the Machine settings view models against a temporary settings file, a simulated drive
 * and the shipped open-source list. Each test instance creates its own temporary directory and
 * deletes it on Dispose. Drive-backed tests connect a fresh simulator and poll until the service
 * is Ready. Values are entered as strings on the view models and then checked in the settings, in
 * the drive's object dictionary or in reloaded state. ListRepository is the in-memory store for
 * gain maps.
 */
using System.Linq.Expressions;
using Microsoft.Extensions.Logging.Abstractions;
using Solsarel.Core.Configuration;
using Solsarel.Core.DependencyInjection;
using Solsarel.Core.Files;
using Solsarel.Core.Parsing;
using Solsarel.Data;
using Solsarel.Industrial.Bus.Drivers;
using Solsarel.Industrial.Bus.Serial;
using Solsarel.M50.Desktop;
using Solsarel.M50.Desktop.Configuration;
using Solsarel.M50.Desktop.Machine;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.Tests.Settings;

/// <summary>
/// The Machine settings tabs: user settings in the settings file, pump settings and tuning gains on
/// the simulated drive, and the shipped open-source list.
/// </summary>
public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("settings-tabs").FullName;

    /// <summary>
    /// The delete is recursive, so the settings file written inside the directory goes with it.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Wired the same way as the simulator helper in the bus tests: first payload byte as the
    /// transaction key, connect, then wait for Ready.
    /// </summary>
    private static async Task<Cs9010Service> ConnectToSimulatorAsync()
    {
        var simulator = new SimulatedPacketEndpoint(new FramedPacketSerializer(0xFE, 0xFD, 0xAA, [], 2048));
        var transactions = new PacketTransactionEndpoint<ChecksumPacket>(
            simulator, packet => packet.PacketData.Length > 0 ? packet.PacketData[0] : (byte)0);
        var service = new Cs9010Service(transactions, NullLogger<Cs9010Service>.Instance);
        await transactions.ConnectAsync(1000);
        await WaitUntilAsync(() => service.ConnectionState == Cs9010ConnectionState.Ready);
        return service;
    }

    /// <summary>
    /// Checks the condition every 10 ms for up to 10 s and returns on timeout without failing,
    /// leaving the verdict to the assertions that follow.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition() && DateTime.UtcNow < deadline)
            await Task.Delay(10);
    }

    [Fact]
    public async Task UserSettingChangedOnThePageIsFoundAfterTheSettingsFileIsReloaded()
    {
        var path = Path.Combine(_dir, "appSettings.json");
        // With the handler set as SaveHandler, changes to these settings are written to the file
        // at this path.
        var handler = new ApplicationSettingsFileHandler(new ScopedTypeFinder()) { ApplicationSettingsFilePath = path };
        var settings = new ApplicationSettings { SaveHandler = handler };
        settings.Update(new UserConfig());
        var vm = new UserConfigVm(settings,
            new LinuxLcdBrightnessController(new LinuxFileService(NullLogger<LinuxFileService>.Instance), NullLogger<LinuxLcdBrightnessController>.Instance),
            new ListRepository<SingleAxisCylinderGainMap>(), new CalculatorParser(), NullLogger<UserConfigVm>.Instance);

        vm.SelectedStartupNavigation = "Single Bend";
        // The property setter gives the test nothing to await, so it polls until the file holds
        // the new value.
        await WaitUntilAsync(() => File.Exists(path) && File.ReadAllText(path).Contains("Single Bend"));

        // A separate handler reads the file back from disk, so the check does not depend on the
        // in-memory settings object.
        var reloaded = new ApplicationSettingsFileHandler(new ScopedTypeFinder()) { ApplicationSettingsFilePath = path }.Load();
        Assert.Equal("Single Bend", reloaded!.Get<UserConfig>().SelectedNavigationTarget);
    }

    [Fact]
    public async Task PumpDelayEnteredOnThePageIsWrittenToTheDriveAndReadBack()
    {
        var service = await ConnectToSimulatorAsync();
        var settings = new ApplicationSettings();
        settings.Update(new PumpSettings());
        var vm = new PumpSettingsVm(service, new CalculatorParser(), new M50StringFormatter(settings), settings,
            NullLogger<PumpSettingsVm>.Instance);
        await vm.OnActivatedAsync();

        // The delay is entered in seconds and stored in thousandths of a second: 2.5 × 1000 =
        // 2500.
        vm.MotorOnDelayVm.Value = "2.5";
        // The message prefix signals that the drive write has finished.
        await WaitUntilAsync(() => vm.Message.StartsWith("Applied to controller"));

        Assert.Equal(2500u, settings.Get<PumpSettings>().MotorOnDelay);
        var (response, value) = await service.TryReadObjectAsync(Cs9010ObjectIndex.MotorOnDelay);
        Assert.Equal(0, response);
        Assert.Equal(2500u, value);

        // A negative delay is refused with the range message; the saved delay stays.
        vm.MotorOnDelayVm.Value = "-1";
        await WaitUntilAsync(() => vm.Message.StartsWith("Error"));
        // The message shows the entered value and the minimum with three decimals and the unit s.
        Assert.Equal("Error: Motor On Delay value -1.000 s is less than min 0.000 s", vm.Message);
        Assert.Equal(2500u, settings.Get<PumpSettings>().MotorOnDelay);
    }

    [Fact]
    public async Task MeasureOffsetFollowsTheSelectedCalibrationAngle()
    {
        var settings = new ApplicationSettings();
        settings.Update(new UserConfig());
        settings.Update(new SpindleEncoderSettings());
        var vm = new SpindleEncoderSettingsVm(await ConnectToSimulatorAsync(), settings, new M50StringFormatter(settings),
            new CalculatorParser(), NullLogger<SpindleEncoderSettingsVm>.Instance);
        await vm.OnActivatedAsync();
        vm.RawEncoderPositionVm.Value = "88.0";
        // With only a raw position entered and no target angle chosen, the command stays disabled.
        Assert.False(vm.MeasureOffsetCommand.CanExecute(null));

        // Selecting a calibration angle is enough on its own to enable the command.
        vm.TargetCalibratedPosition = "90.0";

        Assert.True(vm.MeasureOffsetCommand.CanExecute(null));
    }

    [Fact]
    public async Task TuningGainsAssignedToTheDriveAreReadBack()
    {
        var service = await ConnectToSimulatorAsync();
        var settings = new ApplicationSettings();
        settings.Update(new UserConfig());
        // The repository and AvailableGainMaps are filled from the same default list, and index 1
        // needs at least two defaults.
        var vm = new Cs9010TuningVm(service, new CalculatorParser(), new M50StringFormatter(settings),
            new ListRepository<SingleAxisCylinderGainMap>(SingleAxisCylinderGainMapData.DefaultM50Data));
        vm.AvailableGainMaps.AddRange(SingleAxisCylinderGainMapData.DefaultM50Data);
        vm.SelectedGainMap = vm.AvailableGainMaps[1];
        vm.KpVm.Value = "1234";
        vm.KdVm.Value = "77";

        await vm.AssignGainsCommand.ExecuteAsync(null);
        // The fields are cleared so the values seen below can only come from the read.
        vm.KpVm.Value = vm.KdVm.Value = string.Empty;
        await vm.ReadGainsCommand.ExecuteAsync(null);

        // An empty message means neither the assign nor the read reported an error.
        Assert.Equal(string.Empty, vm.Message);
        Assert.Equal("1234", vm.KpVm.Value);
        Assert.Equal("77", vm.KdVm.Value);
        // Assigning also updates Kp on the selected map object, not only the drive.
        Assert.Equal(1234, vm.SelectedGainMap.Kp);
    }

    [Fact]
    public async Task OpenSourceListIsReadFromTheShippedFile()
    {
        // The shipped list is expected under open-source in the test output directory.
        var shipped = Path.Combine(AppContext.BaseDirectory, "open-source", "open-source.json");
        // The temporary directory serves as the default path, while the "oss-license-file" key is
        // pointed at the shipped file.
        var pathProvider = new M50FileSystemPathProvider { DefaultPathItem = new FileSystemPathProviderItem { Path = _dir } };
        pathProvider.RegisterFilePath("oss-license-file", shipped);
        var vm = new OpenSourceVm(new LinuxFileService(NullLogger<LinuxFileService>.Instance), pathProvider,
            NullLogger<OpenSourceVm>.Instance);

        await vm.OnActivatedAsync();

        Assert.Contains(vm.OpenSourceLicenses, l => l.PackageIdVm.Value == "Avalonia" && l.LicenseVm.Value == "MIT");
        Assert.Contains(vm.OpenSourceLicenses, l => l.PackageIdVm.Value == "ScottPlot");
    }

    /// <summary>
    /// An in-memory repository for the gain maps the pages read and update.
    /// </summary>
    private sealed class ListRepository<T>(IEnumerable<T>? items = null) : IRepository<T> where T : Solsarel.Core.Entity
    {
        /// <summary>
        /// The input is copied into a new list, so the caller's collection is never modified.
        /// </summary>
        private readonly List<T> _items = items?.ToList() ?? [];
        public IQueryable<T> Table => _items.AsQueryable();
        /// <summary>
        /// Returns null when no item has the id.
        /// </summary>
        public T? GetById(int id) => _items.FirstOrDefault(i => i.Id == id);
        public IList<T> GetAll() => _items.ToList();
        public Task<IList<T>> GetAllAsync(Func<IQueryable<T>, IQueryable<T>>? func = null) =>
            Task.FromResult<IList<T>>((func?.Invoke(Table) ?? Table).ToList());
        public void Insert(T entity, DateTime? lastModifiedUtc = null) => _items.Add(entity);
        public void Insert(IEnumerable<T> entities) => _items.AddRange(entities);
        public Task InsertAsync(T entity) { _items.Add(entity); return Task.CompletedTask; }
        /// <summary>
        /// Items are held by reference, so changes to an entity are already visible and an update
        /// has nothing to do.
        /// </summary>
        public void Update(T entity, DateTime? lastModifiedUtc = null) { }
        public Task UpdateAsync(T entity) => Task.CompletedTask;
        public void Delete(T entity) => _items.Remove(entity);
        /// <summary>
        /// Compiles the expression, removes every matching item and returns how many were removed.
        /// </summary>
        public int Delete(Expression<Func<T, bool>> predicate) => _items.RemoveAll(i => predicate.Compile()(i));
        public Task DeleteAsync(T entity) { _items.Remove(entity); return Task.CompletedTask; }
        public Task DeleteAsync(IList<T> entities) { foreach (var e in entities) _items.Remove(e); return Task.CompletedTask; }
    }
}
