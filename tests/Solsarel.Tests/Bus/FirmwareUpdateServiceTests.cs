/*
 * Runs the firmware updater against a simulated drive and checks the update result and whether the
 * drive's exclusive access is still held afterwards. Each test calls StartAsync, which starts a
 * fresh simulated drive, builds the updater with a path provider rooted in this instance's
 * temporary directory, and writes a 1000-byte image file there. xUnit creates a new class instance
 * for each test, so each test gets its own directory, and Dispose deletes it with everything in
 * it.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Solsarel.Core.Files;
using Solsarel.M50.Desktop.Drivers;
using Solsarel.Tests.Diagnostics;

namespace Solsarel.Tests.Bus;

/// <summary>
/// Firmware updates through Cs9010FirmwareUpdateService on the simulated drive.
/// </summary>
public class FirmwareUpdateServiceTests : IDisposable
{
    /// <summary>
    /// Points the PLC power-state file into an empty temporary directory, so the power cycle is
    /// skipped as on a machine without it.
    /// </summary>
    sealed class TempPathProvider(string directory) : IFileSystemPathProvider
    {
        /// <summary>
        /// Only GetPathForFile and the two tokenizing members return values; the registration and
        /// listing members throw NotSupportedException, so any call to them fails the test.
        /// </summary>
        public void RegisterFilePath(string key, string path) => throw new NotSupportedException();
        public void RegisterDirectory(string key, string path, bool createIfMissing) => throw new NotSupportedException();
        /// <summary>
        /// Tokenizing in both directions returns the path unchanged.
        /// </summary>
        public string GetTokenizedPath(string path) => path;
        public string GetDeTokenizedPath(string path) => path;
        /// <summary>
        /// Every key becomes a file name directly under the temporary directory, which starts
        /// empty.
        /// </summary>
        public FileSystemPathProviderItem GetPathForFile(string key) => new() { Path = Path.Combine(directory, key) };
        public FileSystemPathProviderDirectoryItem GetDirectory(string key) => throw new NotSupportedException();
        public IList<FileSystemPathProviderItem> GetAllFilePaths() => throw new NotSupportedException();
        public IList<FileSystemPathProviderDirectoryItem> GetAllDirectories() => throw new NotSupportedException();
    }

    /// <summary>
    /// Created when the test class instance is built, under the system temp folder with the given
    /// prefix and a random suffix.
    /// </summary>
    readonly string _directory = Directory.CreateTempSubdirectory("m50-firmware-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    async Task<(SimulatedDrive Drive, Cs9010FirmwareUpdateService Updater, string Image)> StartAsync()
    {
        var drive = await SimulatedDrive.StartAsync();
        var updater = new Cs9010FirmwareUpdateService(drive.Service, new TempPathProvider(_directory),
            new LinuxFileService(NullLogger<LinuxFileService>.Instance),
            NullLogger<Cs9010FirmwareUpdateService>.Instance);
        var image = Path.Combine(_directory, "firmware.henx");
        // Each byte is the low eight bits of its index, so the content repeats 0 to 255; for
        // example index 300 gives byte 44.
        await File.WriteAllBytesAsync(image, Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray());
        return (drive, updater, image);
    }

    [Fact]
    public async Task UpdateSucceedsAndKeepsExclusiveAccess()
    {
        var (drive, updater, image) = await StartAsync();

        var result = await updater.UpdateFirmwareAsync(image);

        Assert.True(result.Success, result.ErrorMessage);
        // The program restarts after a successful update, so the drive stays reserved.
        Assert.True(drive.Service.IsExclusiveAccessActive);
    }

    [Fact]
    public async Task FailedUploadReportsFailureAndReleasesExclusiveAccess()
    {
        var (drive, updater, image) = await StartAsync();
        // Setting this flag makes the simulator fail the update, which the service reports with a
        // message containing "failed to apply".
        drive.Simulator.SimulateFirmwareUpdateFailure = true;

        var result = await updater.UpdateFirmwareAsync(image);

        Assert.False(result.Success);
        Assert.Contains("failed to apply", result.ErrorMessage);
        // After a failed update the service no longer holds the drive.
        Assert.False(drive.Service.IsExclusiveAccessActive);
    }
}
