namespace Solsarel.Gui.Avalonia.VirtualKeyboard;

/// <summary>
/// The on-screen keyboard for plain entries, also embedded in views that edit with their own keyboard view model.
/// </summary>
public partial class VirtualKeyboardWithoutPass : OnScreenKeyboardControl
{
    public VirtualKeyboardWithoutPass()
    {
        InitializeComponent();
    }

    protected override global::Avalonia.Controls.TextBox EntryTextBox => KeyboardTextBox;
}
