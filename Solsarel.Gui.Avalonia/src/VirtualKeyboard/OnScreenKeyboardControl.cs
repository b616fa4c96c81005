using Avalonia.Controls;

namespace Solsarel.Gui.Avalonia.VirtualKeyboard;

/// <summary>
/// What both on-screen keyboards share: entries start through ShowKeyboard on the VirtualKeyboardVm
/// that is the DataContext, and the entry box selects all its text when the view model asks.
/// </summary>
public abstract class OnScreenKeyboardControl : UserControl
{
    private VirtualKeyboardVm? _vm;

    protected abstract TextBox EntryTextBox { get; }

    /// <summary>
    /// Starts an entry on this keyboard with text; onClosed gets the close type and the typed text
    /// once the entry is accepted (and passes validate) or cancelled.
    /// </summary>
    public void ShowKeyboard(string? text, Action<VirtualKeyboardCloseType, string> onClosed,
        Func<string, ValidationResult>? validate)
    {
        (DataContext as VirtualKeyboardVm)?.Show(text, onClosed, validate);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_vm is not null)
            _vm.SelectAllRequested -= SelectAllRequested;
        _vm = DataContext as VirtualKeyboardVm;
        if (_vm is not null)
            _vm.SelectAllRequested += SelectAllRequested;
    }

    private void SelectAllRequested(object? sender, EventArgs e)
    {
        EntryTextBox.Focus();
        EntryTextBox.SelectAll();
    }
}
