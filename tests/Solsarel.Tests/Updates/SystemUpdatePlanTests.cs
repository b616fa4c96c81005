/*
 * Checks that planning a system update on a machine reporting no installed packages yields no work
 * and never runs an install command. Three maintenance tasks share one fake command runner, which
 * records every command and answers each one with a failure. Each task also gets its own temporary
 * asset directory holding a single empty package file. The update manager is built with null for
 * most dependencies, so the test also shows that planning reaches none of them.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Solsarel.Core.Configuration;
using Solsarel.Core.Updates;
using Solsarel.Core.Updates.Maintenance;

namespace Solsarel.Tests.Updates;

public sealed class SystemUpdatePlanTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a fresh temporary directory, and Dispose deletes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("plan").FullName;

    /// <summary>
    /// Answers like dpkg on a machine where none of the packages asked for is installed.
    /// </summary>
    private sealed class NothingInstalledRunner : IPrivilegedCommandRunner
    {
        /// <summary>
        /// Holds each argv joined with single spaces, so the test can search the text for command
        /// prefixes.
        /// </summary>
        public List<string> Commands { get; } = new();

        public Task<PrivilegedCommandResult> RunAsync(IReadOnlyList<string> argv, CancellationToken cancellationToken = default)
        {
            Commands.Add(string.Join(' ', argv));
            // Whatever the command is, the reply is exit code 1, empty stdout, and a stderr naming
            // the last argument.
            return Task.FromResult(new PrivilegedCommandResult(1, "", "no packages found matching " + argv[^1]));
        }

        /// <summary>
        /// Splits on single spaces only, so quoted arguments are not kept together, and the parts
        /// go through the list overload into Commands.
        /// </summary>
        public Task<PrivilegedCommandResult> RunAsync(string commandLine, CancellationToken cancellationToken = default) =>
            RunAsync(commandLine.Split(' '), cancellationToken);
    }

    /// <summary>
    /// Creates a subdirectory under _dir holding one empty file with the given package file name,
    /// and returns the directory's full path.
    /// </summary>
    private string Assets(string name, string deb)
    {
        var directory = Directory.CreateDirectory(Path.Combine(_dir, name)).FullName;
        File.WriteAllText(Path.Combine(directory, deb), "");
        return directory;
    }

    [Fact]
    public async Task A_machine_without_tryboot_plymouth_or_kernel_packages_gets_an_empty_plan()
    {
        var runner = new NothingInstalledRunner();
        // This path is never created and is passed to the tryboot and plymouth tasks.
        var absent = Path.Combine(_dir, "absent");
        IMaintenanceTask[] tasks =
        [
            new TrybootHelperMaintenanceTask(runner, NullLogger<TrybootHelperMaintenanceTask>.Instance,
                Assets("tryboot", "solsarel-tryboot-helper_1.0_all.deb"), absent),
            new PlymouthThemeMaintenanceTask(runner, NullLogger<PlymouthThemeMaintenanceTask>.Instance,
                Assets("plymouth", "solsarel-plymouth-theme_1.0_all.deb"), absent),
            new KernelMaintenanceTask(null!, runner, NullLogger<KernelMaintenanceTask>.Instance,
                Assets("kernel", "linux-image-6.6.51+rpt-rpi-v8_6.6.51-1_arm64.deb"))
        ];
        // The test can only pass if planning never touches the dependencies given as null.
        var manager = new UpdateManager(new ApplicationSettings(), null!, new HttpClient(), null!, null!, null!, tasks,
            null!, NullLogger<UpdateManager>.Instance, null!, null!)
        {
            UpdateServerUrl = "http://127.0.0.1", UpdateServerRootPath = "/", ApplicationId = "m50_hmi",
            DistributionFileName = "dist.json"
        };

        var plan = await manager.PlanSystemUpdateAsync();

        Assert.False(plan.HasWork);
        // The prefix match works because the runner stores argv joined with single spaces.
        Assert.DoesNotContain(runner.Commands, c => c.StartsWith("dpkg -i"));
    }

    public void Dispose() => Directory.Delete(_dir, true);
}
