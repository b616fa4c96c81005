namespace Solsarel.Gui.Avalonia.VirtualKeyboard;

/// <summary>
/// The answer of a keyboard entry's validate callback. An invalid entry keeps the keyboard open
/// and shows ValidationMessage.
/// </summary>
public class ValidationResult
{
    public bool IsValid { get; init; }

    public string? ValidationMessage { get; init; }
}
