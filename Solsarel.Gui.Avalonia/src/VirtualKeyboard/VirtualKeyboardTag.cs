namespace Solsarel.Gui.Avalonia.VirtualKeyboard;

/// <summary>
/// Carried in a text box's Tag: tells the on-screen keyboard which keys and title to show for that
/// box, what may be accepted, and whom to tell when it closes.
/// </summary>
public class VirtualKeyboardTag
{
    public VirtualKeyboardType KeyboardType { get; set; }

    public string Title { get; set; } = string.Empty;

    public Action<VirtualKeyboardCloseType>? KeyboardClosed { get; set; }

    public Func<string, ValidationResult>? ValidateCallback { get; set; }
}
