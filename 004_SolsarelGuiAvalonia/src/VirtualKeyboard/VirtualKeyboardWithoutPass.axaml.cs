namespace Solsarel.Gui.Avalonia.VirtualKeyboard;

/// <summary>
/// The on-screen keyboard for plain entries, also embedded in views that edit with their own keyboard view model.
/// </summary>
public partial class VirtualKeyboardWithoutPass : global::Avalonia.Controls.UserControl
{
    private VirtualKeyboardVm? _vm;

    public VirtualKeyboardWithoutPass()
    {
        InitializeComponent();
    }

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
        KeyboardTextBox.Focus();
        KeyboardTextBox.SelectAll();
    }
}
