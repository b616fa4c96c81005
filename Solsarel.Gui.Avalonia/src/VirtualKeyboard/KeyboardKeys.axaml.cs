namespace Solsarel.Gui.Avalonia.VirtualKeyboard;

/// <summary>
/// The key layouts both on-screen keyboards show: the letter keyboard, or the number pad for the
/// numeric keyboard types.
/// </summary>
public partial class KeyboardKeys : KeyboardLayout
{
    public KeyboardKeys()
    {
        InitializeComponent();
    }
}
