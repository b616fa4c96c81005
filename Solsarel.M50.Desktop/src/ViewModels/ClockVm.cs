/*
 * Lets an operator view and set the machine clock. Activation copies the clock's state into
 * bindable text, pre-fills five numeric entry fields and starts a one-second timer that refreshes
 * the displayed time until deactivation. The Set command turns the fields into a local DateTime
 * and passes it to the clock's SetAsync. It shows a dialog for bad input, for a returned error or
 * for success, and refreshes the shown state only on success.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Gui.Avalonia;
using Solsarel.Gui.Avalonia.Controls;
using System.Globalization;
using VirtualKeyboard = Solsarel.Gui.Avalonia.VirtualKeyboard;
using Solsarel.M50.Desktop.Configuration;

namespace Solsarel.M50.Desktop.ViewModels;

public partial class ClockVm : ViewModelBase
{
    public const string BatterySpecification = "Battery: specification to come";

    /// <summary>
    /// Mirrors the clock's IsWrong flag as of the last Show call; activation uses it to pick the
    /// fields' starting date.
    /// </summary>
    [ObservableProperty]
    private bool _isWrong;

    private readonly MachineClock _clock;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Created with the view model but started only in OnActivatedAsync and stopped in
    /// OnDeactivatedAsync, so Now keeps ticking only while the page is active.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1.0) };

    public string Battery { get => BatterySpecification; }

    public TitledTextBoxEntryVm MonthVm { get; } = Field("Month");
    public TitledTextBoxEntryVm DayVm { get; } = Field("Day");
    public TitledTextBoxEntryVm YearVm { get; } = Field("Year");
    public TitledTextBoxEntryVm HourVm { get; } = Field("Hour (0-23)");
    public TitledTextBoxEntryVm MinuteVm { get; } = Field("Minute");

    public ClockVm(MachineClock clock, IDialogService dialogs)
    {
        _clock = clock;
        _dialogs = dialogs;
        _tick.Tick += (_, _) =>
            Now = DateTime.Now.ToString("ddd, MMM d, yyyy  h:mm:ss tt", CultureInfo.CurrentCulture);
    }

    [ObservableProperty]
    private string _earliest = string.Empty;

    [ObservableProperty]
    private string _now = string.Empty;

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        Show();
        // When the clock is flagged wrong, the fields start at its earliest value instead of the
        // current time; Show runs first so IsWrong is fresh.
        DateTime start = IsWrong ? _clock.Earliest.LocalDateTime : DateTime.Now;
        MonthVm.Value = start.Month.ToString(CultureInfo.InvariantCulture);
        DayVm.Value = start.Day.ToString(CultureInfo.InvariantCulture);
        YearVm.Value = start.Year.ToString(CultureInfo.InvariantCulture);
        HourVm.Value = start.Hour.ToString(CultureInfo.InvariantCulture);
        // Only minutes are zero-padded, so 9:05 shows as hour "9" and minute "05".
        MinuteVm.Value = start.Minute.ToString("00", CultureInfo.InvariantCulture);
        _tick.Start();
    }

    public override async Task OnDeactivatedAsync()
    {
        _tick.Stop();
        await base.OnDeactivatedAsync();
    }

    private void Show()
    {
        IsWrong = _clock.IsWrong;
        Earliest = _clock.Earliest.LocalDateTime.ToString("MMMM d, yyyy", CultureInfo.CurrentCulture);
        Now = DateTime.Now.ToString("ddd, MMM d, yyyy  h:mm:ss tt", CultureInfo.CurrentCulture);
    }

    private static TitledTextBoxEntryVm Field(string title) =>
        new()
        {
            Title = title,
            VirtualKeyboardTag = new VirtualKeyboard.VirtualKeyboardTag
            {
                KeyboardType = VirtualKeyboard.VirtualKeyboardType.Numeric,
            },
        };

    [RelayCommand]
    private async Task Set()
    {
        DateTime? time = Time();
        if (time is null)
        {
            await _dialogs.ShowMessage(
                title: "Error",
                message: $"{MonthVm.Value}/{DayVm.Value}/{YearVm.Value} {HourVm.Value}:{MinuteVm.Value} is not a date and time",
                okayText: "Okay");
            return;
        }

        // SetAsync signals success by returning null; any other string is shown verbatim as the
        // failure reason.
        string? error = await _clock.SetAsync(time.Value);
        if (error is not null)
        {
            await _dialogs.ShowMessage(
                title: "Clock not set",
                message: error,
                okayText: "Okay");
            return;
        }

        Show();
        await _dialogs.ShowMessage(
            title: "Clock set",
            message: time.Value.ToString("dddd, MMMM d, yyyy  h:mm tt", CultureInfo.CurrentCulture),
            okayText: "Okay");
    }

    private DateTime? Time()
    {
        int? Number(TitledTextBoxEntryVm field) =>
            int.TryParse(field.Value?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? n : null;

        if (Number(YearVm) is not { } year || Number(MonthVm) is not { } month || Number(DayVm) is not { } day ||
            Number(HourVm) is not { } hour || Number(MinuteVm) is not { } minute)
        {
            return null;
        }

        // Month is checked before DaysInMonth is called, and || stops at the first failure, so
        // DaysInMonth never sees a month outside 1–12; negative hours or minutes never get here
        // because the parse rejects signs. Example: 2/29/2023 fails since DaysInMonth gives 28,
        // while 2/29/2024 passes.
        if (!(year is >= 2000 and <= 2999) ||
            !(month is >= 1 and <= 12) ||
            hour is > 23 || minute is > 59 ||
            day is < 1 || day > DateTime.DaysInMonth(year, month))
        {
            return null;
        }

        // Seconds are always zero and the value is marked as local time.
        return new DateTime(year, month, day, hour, minute, second: 0, DateTimeKind.Local);
    }
}
