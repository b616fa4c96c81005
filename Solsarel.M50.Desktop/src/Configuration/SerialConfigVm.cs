/*
 * Lets the user edit the serial port name and the baud text; loads them from SerialConfig on
 * activation. The values are saved on deactivation or through the SaveSettings command. A save
 * happens only when the baud parses and something differs from the stored section.
 */
using Solsarel.Core;
using Solsarel.Core.Configuration;
using Solsarel.Core.Updates.Maintenance;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;


namespace Solsarel.M50.Desktop.Configuration;

public partial class SerialConfigVm : ViewModelBase
{
    private readonly ApplicationSettings? _applicationSettings;
    private readonly ILogger<SerialConfigVm>? _logger;

    [ObservableProperty] private string _portName = string.Empty;
    /// <summary>
    /// Stays null until activation loads it, and int.TryParse fails on null, so deactivating before
    /// a load saves nothing.
    /// </summary>
    [ObservableProperty] private string _baudString;
    /// <summary>
    /// Offered choices only; ParseComSettings accepts any integer.
    /// </summary>
    public string[] AvailableBaudRates { get; } =
        new[] { "115200", "460800", "921600", "1000000", "1500000", "3000000" };

    /// <summary>
    /// Leaves the settings null, so every ?. access below is skipped and nothing loads or saves.
    /// </summary>
    public SerialConfigVm()
    {
    }

    public SerialConfigVm(ApplicationSettings applicationSettings,
        ILogger<SerialConfigVm> logger)
    {
        _applicationSettings = applicationSettings;
        _logger = logger;
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();

        var serialConfig = _applicationSettings?.Get<SerialConfig>();
        if (serialConfig is null)
        {
            return;
        }
        
        // Both fields stay untouched when no SerialConfig section exists.
        BaudString = serialConfig.Baud.ToString();
        PortName = serialConfig.PortName;
    }
    
    public override async Task OnDeactivatedAsync()
    {
        await base.OnDeactivatedAsync();
        ParseAndSaveSettings();
    }

    [RelayCommand]
    private void SaveSettings()
    {
        ParseAndSaveSettings();
    }

    private void ParseAndSaveSettings()
    {
        var newComConfig = ParseComSettings();
        if (newComConfig is null)
        {
            return;
        }

        var existingComConfig = _applicationSettings?.Get<SerialConfig>();
        // Unchanged values return here, so closing the view without edits causes no disk write.
        if (existingComConfig is not null && existingComConfig.Baud == newComConfig.Baud &&
            existingComConfig.PortName == newComConfig.PortName)
        {
            return;
        }

        // Replaces the whole section with the newly built instance.
        _applicationSettings?.Update(newComConfig);

        try { _applicationSettings?.SaveSettingsAsync().GetAwaiter().GetResult(); }
        catch (Exception e) { _logger?.LogError(e, "Failed to save serial configuration settings"); }
    }
    
    private SerialConfig? ParseComSettings()
    {
        // Text that is not an integer, such as "abc", is dropped with no message, and nothing is
        // saved.
        if (!int.TryParse(BaudString, out int baud))
        {
            return null;
        }
        return new SerialConfig() { Baud = baud, PortName = PortName };
    }
}
