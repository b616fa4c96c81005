/*
 * Edits UserConfig through bindable properties and two numeric text entries. OnActivatedAsync
 * loads the cylinder map names from the repository, then fills every property while _loading is
 * set. Each generated change hook or entry callback ends in Change, which edits the current
 * UserConfig and starts a save whose failure is only logged. Brightness also goes straight to the
 * LCD controller.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Solsarel.Core;
using Solsarel.Core.Configuration;
using Solsarel.Core.Parsing;
using Solsarel.Data;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.Gui.Avalonia.VirtualKeyboard;
using Solsarel.M50.Desktop.Machine;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Configuration;

/// <summary>
/// The user's own settings (UserConfig): units, fractional lengths, decimals, lock angle, cylinder map,
/// auto-advance, start page and LCD brightness. Every change is written into the settings file at once.
/// </summary>
public partial class UserConfigVm : ViewModelBase
{
    private readonly ApplicationSettings _applicationSettings;
    private readonly LinuxLcdBrightnessController _brightnessController;
    private readonly IRepository<SingleAxisCylinderGainMap> _gainMapRepository;
    private readonly IStringValueParser _stringValueParser;
    private readonly ILogger<UserConfigVm> _logger;

    /// <summary>
    /// Set while the entries are filled from the settings, so that filling them saves nothing.
    /// </summary>
    private bool _loading;

    [ObservableProperty] private string? _selectedUnits;
    [ObservableProperty] private bool _fractionalLengths;
    [ObservableProperty] private int _selectedFractionBase;
    [ObservableProperty] private string? _selectedCylinder;
    [ObservableProperty] private bool _autoAdvanceBend;
    [ObservableProperty] private string? _selectedStartupNavigation;
    [ObservableProperty] private double _lcdBrightness;

    public UserConfigVm(ApplicationSettings applicationSettings,
        LinuxLcdBrightnessController brightnessController,
        IRepository<SingleAxisCylinderGainMap> gainMapRepository,
        IStringValueParser stringValueParser,
        ILogger<UserConfigVm> logger)
    {
        _applicationSettings = applicationSettings;
        _brightnessController = brightnessController;
        _gainMapRepository = gainMapRepository;
        _stringValueParser = stringValueParser;
        _logger = logger;

        // The two entries save through their ChangedCallback, not through generated change hooks.
        FirstTextEntry = new TitledTextBoxEntryVm
        {
            Title = "Length Decimal Places",
            VirtualKeyboardTag = new VirtualKeyboardTag { KeyboardType = VirtualKeyboardType.IntKeypad },
            CenterContent = true,
            ChangedCallback = OnLengthDecimalPlacesChanged
        };
        SecondTextEntry = new TitledTextBoxEntryVm
        {
            Title = "Lock Required Angle",
            VirtualKeyboardTag = new VirtualKeyboardTag { KeyboardType = VirtualKeyboardType.NumericDecimal },
            CenterContent = true,
            ChangedCallback = OnLockRequiredAngleChanged
        };
    }

    public string[] UnitsOptions { get; } = ["IN", "MM"];
    public int[] FractionBaseOptions { get; } = [2, 4, 8, 16, 32, 64];
    public string[] CylinderOptions { get; private set; } = [];

    /// <summary>
    /// The names App's start-up navigation understands (App.Startup.cs).
    /// </summary>
    public string[] StartupNavigationOptions { get; } = ["Last", "Part", "Single Bend"];

    public TitledTextBoxEntryVm FirstTextEntry { get; }
    public TitledTextBoxEntryVm SecondTextEntry { get; }

    /// <summary>
    /// Read afresh on every access; Change applies its edit to the object this returns before
    /// saving.
    /// </summary>
    private UserConfig Config => _applicationSettings.Get<UserConfig>();

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        var maps = await _gainMapRepository.GetAllAsync(query => query);
        CylinderOptions = maps.Select(m => m.MapName).ToArray();
        // CylinderOptions is a plain property, so the view is told of the new list by hand.
        OnPropertyChanged(nameof(CylinderOptions));

        var config = Config;
        // Must be set before the first assignment: each assignment raises its change hook, and
        // Change and the brightness hook return early while this is set.
        _loading = true;
        SelectedUnits = config.DefaultLengthUnitsAbbreviation;
        FractionalLengths = config.UseFractionalLength;
        SelectedFractionBase = config.FractionalBase;
        // Case-insensitive, so a stored "small" selects the option "Small". With no match this is
        // null, which OnSelectedCylinderChanged ignores, so the stored name survives.
        SelectedCylinder = CylinderOptions.FirstOrDefault(n => string.Equals(n, config.CylinderSizeMap, StringComparison.OrdinalIgnoreCase));
        AutoAdvanceBend = config.AutomaticallyAdvanceBend;
        SelectedStartupNavigation = config.SelectedNavigationTarget;
        LcdBrightness = config.LcdBrightnessPercentage;
        FirstTextEntry.Value = config.LengthDecimalPlaces.ToString();
        // Shows at least one decimal and at most three: 30 gives "30.0", 12.3456 gives "12.346".
        SecondTextEntry.Value = config.LockRequiredAngle.ToString("0.0##");
        _loading = false;
    }

    /// <summary>
    /// A null selection stores the fallback "IN"; likewise "Last" for the start-up target below.
    /// </summary>
    partial void OnSelectedUnitsChanged(string? value) => Change(c => c.DefaultLengthUnitsAbbreviation = value ?? "IN");
    partial void OnFractionalLengthsChanged(bool value) => Change(c => c.UseFractionalLength = value);
    partial void OnSelectedFractionBaseChanged(int value) => Change(c => c.FractionalBase = value);
    partial void OnAutoAdvanceBendChanged(bool value) => Change(c => c.AutomaticallyAdvanceBend = value);
    partial void OnSelectedStartupNavigationChanged(string? value) => Change(c => c.SelectedNavigationTarget = value ?? "Last");

    partial void OnSelectedCylinderChanged(string? value)
    {
        if (value is not null)
            Change(c => c.CylinderSizeMap = value);
    }

    /// <summary>
    /// Checks _loading itself because it sets the LCD before reaching Change. Math.Round rounds
    /// halves to even: 47.5 gives 48 and 46.5 gives 46, and that integer is both sent and stored.
    /// </summary>
    partial void OnLcdBrightnessChanged(double value)
    {
        if (_loading)
            return;
        var percentage = (int)Math.Round(value);
        _brightnessController.SetBrightness(percentage);
        Change(c => c.LcdBrightnessPercentage = percentage);
    }

    /// <summary>
    /// Text that does not parse, or a negative count, is dropped: the entry keeps showing it while
    /// the setting keeps its old value.
    /// </summary>
    private void OnLengthDecimalPlacesChanged(string value)
    {
        if (_stringValueParser.TryParseInt(value, out var places) && places >= 0)
            Change(c => c.LengthDecimalPlaces = places);
    }

    private void OnLockRequiredAngleChanged(string value)
    {
        // Any parsed value is stored, with no range check.
        if (_stringValueParser.TryParseDouble(value, out var angle))
            Change(c => c.LockRequiredAngle = angle);
    }

    private void Change(Action<UserConfig> apply)
    {
        if (_loading)
            return;
        apply(Config);
        // The save is not awaited, so this returns before the file is written; SaveAsync catches
        // its own failures.
        _ = SaveAsync();
    }

    private async Task SaveAsync()
    {
        try
        {
            await _applicationSettings.SaveSettingsAsync();
        }
        catch (Exception ex)
        {
            // A failed write is only logged; the in-memory UserConfig keeps the edit.
            _logger.LogError(ex, "Failed to save user settings");
        }
    }
}
