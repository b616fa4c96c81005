namespace Solsarel.Gui.Avalonia.VirtualKeyboard;

/// <summary>
/// The on-screen keyboard for any entry, password entries included: the entry can be shown or hidden.
/// </summary>
public partial class VirtualKeyboard : OnScreenKeyboardControl
{
    public VirtualKeyboard()
    {
        InitializeComponent();
    }

    protected override global::Avalonia.Controls.TextBox EntryTextBox => KeyboardTextBox;
}
