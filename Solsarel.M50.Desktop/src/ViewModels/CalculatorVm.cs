using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Extensions;
using Solsarel.Core.Parsing;
using Solsarel.Gui.Avalonia.VirtualKeyboard;

namespace Solsarel.M50.Desktop.ViewModels;

/// <summary>
/// A calculator on the embedded keyboard: each accepted entry is evaluated by the string value
/// parser (the CalculatorParser, which also reads fractions such as "1 1/2") and written to the
/// history as "entry = result". A malformed entry is refused by the keyboard with a message.
/// </summary>
public partial class CalculatorVm : ViewModelBase
{
    private readonly IStringValueParser _parser;
    private double? _lastResult;

    public ObservableCollection<string> History { get; } = new();

    public VirtualKeyboardVm Keyboard { get; }

    public CalculatorVm(IStringValueParser parser, VirtualKeyboardVm keyboard)
    {
        _parser = parser;
        Keyboard = keyboard;
        Keyboard.VirtualKeyboardType = VirtualKeyboardType.SmallCalculator;
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        StartEntry(string.Empty);
    }

    private void StartEntry(string text) => Keyboard.Show(text, OnEntryClosed, Validate);

    private ValidationResult Validate(string entry) => _parser.TryParseDouble(entry, out _)
        ? new ValidationResult { IsValid = true }
        : new ValidationResult { IsValid = false, ValidationMessage = $"\"{entry}\" is not a valid expression" };

    private void OnEntryClosed(VirtualKeyboardCloseType closeType, string entry)
    {
        if (closeType == VirtualKeyboardCloseType.AcceptChangeAndClose && _parser.TryParseDouble(entry, out var result))
        {
            _lastResult = result;
            History.Add($"{entry} = {result.ToString("0.0#####", CultureInfo.CurrentCulture)}");
        }

        StartEntry(string.Empty);
    }

    /// <summary>
    /// Writes the last result the US way, as a whole part and a reduced fraction.
    /// </summary>
    [RelayCommand]
    private void ToFraction()
    {
        if (_lastResult is not { } value)
            return;

        History.Add($"{value.ToString("0.0#####", CultureInfo.CurrentCulture)} = {value.ToUsFractionalLength("0.0#####")}");
    }
}
