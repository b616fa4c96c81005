/*
 * Drives nmcli so the page can list visible Wi-Fi networks, connect to one and show which one is
 * active. Every public path first checks that nmcli can be found on PATH, then runs it through
 * RunAsync. RunAsync returns null on any exception, and callers treat null like a failed result.
 * Failures are written into CurrentNetwork, which also serves as the page's status line. Scan and
 * Connect each end by reading the active network again.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Solsarel.Core;
using Solsarel.Core.Updates.Maintenance;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.Gui.Avalonia.VirtualKeyboard;

namespace Solsarel.M50.Desktop.ViewModels;

/// <summary>
/// Wi-Fi scan and connect through NetworkManager's command-line tool (nmcli). With RequiresSudo the
/// commands go through the privileged command runner, otherwise they run as the program's user. Where
/// nmcli is not installed the page says so and does nothing else.
/// </summary>
public partial class NetworkSettingsVm : ViewModelBase
{
    private const string NetworkTool = "nmcli";
    private readonly IPrivilegedCommandRunner _commandRunner;
    private readonly ILogger<NetworkSettingsVm> _logger;

    [ObservableProperty] private string _currentNetwork = string.Empty;
    [ObservableProperty] private string? _selectedNetwork;

    public NetworkSettingsVm(IPrivilegedCommandRunner commandRunner, ILogger<NetworkSettingsVm> logger)
    {
        _commandRunner = commandRunner;
        _logger = logger;
        SsidEntry = new TitledTextBoxEntryVm
        {
            Title = "Network",
            VirtualKeyboardTag = new VirtualKeyboardTag { KeyboardType = VirtualKeyboardType.Standard },
        };
        PasswordEntry = new TitledTextBoxEntryVm
        {
            Title = "Password",
            IsPassword = true,
            VirtualKeyboardTag = new VirtualKeyboardTag { KeyboardType = VirtualKeyboardType.Standard },
        };
    }

    /// <summary>
    /// Set by App when the workspace is built (true on the Raspberry Pi).
    /// </summary>
    public bool RequiresSudo { get; set; }

    public TitledTextBoxEntryVm SsidEntry { get; }
    public TitledTextBoxEntryVm PasswordEntry { get; }
    public ObservableCollection<string> AvailableNetworks { get; } = new();

    /// <summary>
    /// Picking a listed network copies it into the SSID entry; a cleared selection leaves the typed
    /// text unchanged.
    /// </summary>
    partial void OnSelectedNetworkChanged(string? value)
    {
        if (value is not null)
            SsidEntry.Value = value;
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        await RefreshCurrentNetworkAsync();
    }

    [RelayCommand]
    private async Task Scan()
    {
        if (!CheckNetworkTool())
            return;
        // -t gives terse colon-separated output and -f SSID limits each line to that one field;
        // --rescan yes asks for a fresh scan.
        var result = await RunAsync(["-t", "-f", "SSID", "device", "wifi", "list", "--rescan", "yes"]);
        // The list is cleared before the result is checked, so a failed scan leaves it empty.
        AvailableNetworks.Clear();
        if (result is null || !result.Succeeded)
        {
            CurrentNetwork = $"Scan failed: {result?.StdErr.Trim()}";
            return;
        }

        // Empty SSIDs are dropped, and a name that appears on several lines is listed once.
        foreach (var ssid in ParseLines(result.StdOut).Where(s => s.Length > 0).Distinct())
            AvailableNetworks.Add(ssid);
        // When it succeeds, this refresh also replaces any earlier error message in
        // CurrentNetwork.
        await RefreshCurrentNetworkAsync();
    }

    [RelayCommand]
    private async Task Connect()
    {
        if (!CheckNetworkTool())
            return;
        var ssid = SsidEntry.Value;
        if (string.IsNullOrWhiteSpace(ssid))
        {
            CurrentNetwork = "Select or enter a network first";
            return;
        }

        // The SSID is its own argument, so spaces in it need no quoting.
        List<string> argv = ["device", "wifi", "connect", ssid];
        // An empty password leaves out the password argument pair altogether.
        if (!string.IsNullOrEmpty(PasswordEntry.Value))
            argv.AddRange(["password", PasswordEntry.Value]);
        var result = await RunAsync(argv);
        if (result is null || !result.Succeeded)
        {
            CurrentNetwork = $"Connecting to {ssid} failed: {result?.StdErr.Trim()}";
            return;
        }

        await RefreshCurrentNetworkAsync();
    }

    private async Task RefreshCurrentNetworkAsync()
    {
        if (!CheckNetworkTool())
            return;
        var result = await RunAsync(["-t", "-f", "ACTIVE,SSID", "device", "wifi"]);
        // A failed query leaves CurrentNetwork as it was, including any earlier message.
        if (result is null || !result.Succeeded)
            return;
        // Each line reads ACTIVE:SSID with escapes already removed, so the active line starts with
        // "yes:" and the rest is the SSID; "yes:Shop" gives "Shop".
        var active = ParseLines(result.StdOut).FirstOrDefault(l => l.StartsWith("yes:", StringComparison.Ordinal));
        CurrentNetwork = active is null ? "Not connected" : active["yes:".Length..];
    }

    private bool CheckNetworkTool()
    {
        if (FindNetworkTool() is not null)
            return true;
        CurrentNetwork = "Network manager (nmcli) is not installed on this system; Wi-Fi cannot be set here.";
        return false;
    }

    /// <summary>
    /// Looks in each PATH directory, in order, for a file named exactly nmcli and returns the first
    /// full path, or null; an unset PATH also gives null.
    /// </summary>
    private string? FindNetworkTool()
    {
        return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, NetworkTool))
            .FirstOrDefault(File.Exists);
    }

    private async Task<PrivilegedCommandResult?> RunAsync(IReadOnlyList<string> arguments)
    {
        try
        {
            // The privileged runner gets the tool by name as its first argument; the PATH lookup
            // is used only for a direct launch.
            if (RequiresSudo)
                return await _commandRunner.RunAsync([NetworkTool, .. arguments]);

            // Every caller has already passed CheckNetworkTool, so the lookup is expected to find
            // the tool.
            var startInfo = new ProcessStartInfo(FindNetworkTool()!)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var argument in arguments)
                startInfo.ArgumentList.Add(argument);
            using var process = Process.Start(startInfo)!;
            // Both streams are read concurrently before the wait for exit, so a full output pipe
            // cannot stall the process.
            var stdOut = process.StandardOutput.ReadToEndAsync();
            var stdErr = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            return new PrivilegedCommandResult(process.ExitCode, await stdOut, await stdErr);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Running {Tool} failed", NetworkTool);
            return null;
        }
    }

    /// <summary>
    /// nmcli's terse output escapes ':' inside values as "\:".
    /// </summary>
    private static IEnumerable<string> ParseLines(string output)
    {
        // Lines are split on newline with any trailing carriage return removed, and escaped colons
        // are restored; "yes:My\:Net" becomes "yes:My:Net".
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.TrimEnd('\r').Replace("\\:", ":"));
    }
}
