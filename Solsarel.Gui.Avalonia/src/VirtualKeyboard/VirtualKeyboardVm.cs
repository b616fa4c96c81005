using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Dialog;

namespace Solsarel.Gui.Avalonia.VirtualKeyboard;

/// <summary>
/// State of an on-screen keyboard: the text being typed (Entry) and the keys that edit it. Accept
/// checks Entry with ValidateCallback, if any, and hands Okay to AcceptedCallback only when it
/// passes; Cancel hands Cancel back at once.
/// </summary>
public partial class VirtualKeyboardVm : ViewModelBase
{
    [ObservableProperty] private string _title = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNumeric))]
    [NotifyPropertyChangedFor(nameof(IsCalculator))]
    private VirtualKeyboardType _virtualKeyboardType = VirtualKeyboardType.Standard;

    [ObservableProperty] private bool _isPassword;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EntryPasswordChar))]
    private char _passwordChar = '*';

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EntryPasswordChar))]
    private bool _hideEntryText;

    [ObservableProperty] private string _entry = string.Empty;

    /// <summary>
    /// Why the last accept was refused; null while nothing is refused.
    /// </summary>
    [ObservableProperty] private string? _validationMessage;

    /// <summary>
    /// The next letter is typed in upper case.
    /// </summary>
    [ObservableProperty] private bool _isShifted;

    // After SelectAllText the first key replaces the whole entry, as typing over a selection does.
    private bool _replaceOnNextKey;

    public Action<MessageBoxDialogResult>? AcceptedCallback { get; set; }

    public Func<string, ValidationResult>? ValidateCallback { get; set; }

    /// <summary>
    /// The number pad serves the numeric kinds; every other kind gets the letter keyboard.
    /// </summary>
    public bool IsNumeric => VirtualKeyboardType is VirtualKeyboardType.NumericOnly or VirtualKeyboardType.SmallCalculator;

    /// <summary>
    /// The small calculator's number pad also has the keys the calculator parser reads: operators,
    /// brackets and the space of a mixed fraction.
    /// </summary>
    public bool IsCalculator => VirtualKeyboardType == VirtualKeyboardType.SmallCalculator;

    /// <summary>
    /// The character the entry box masks with; '\0' shows the text.
    /// </summary>
    public char EntryPasswordChar => HideEntryText ? PasswordChar : '\0';

    /// <summary>
    /// Raised by SelectAllText so the view can select the text in its entry box.
    /// </summary>
    public event EventHandler? SelectAllRequested;

    /// <summary>
    /// Starts an entry of text. Accept (once validate passes) or Cancel ends it: onClosed gets
    /// AcceptChangeAndClose or Cancel with the typed text.
    /// </summary>
    public void Show(string? text, Action<VirtualKeyboardCloseType, string> onClosed,
        Func<string, ValidationResult>? validate)
    {
        Entry = text ?? string.Empty;
        ValidationMessage = null;
        IsShifted = false;
        ValidateCallback = validate;
        AcceptedCallback = result =>
        {
            AcceptedCallback = null;
            ValidateCallback = null;
            onClosed(result == MessageBoxDialogResult.Okay
                ? VirtualKeyboardCloseType.AcceptChangeAndClose
                : VirtualKeyboardCloseType.Cancel, Entry);
        };
        SelectAllText();
    }

    public void SelectAllText()
    {
        _replaceOnNextKey = true;
        SelectAllRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Key(string key)
    {
        if (IsShifted)
        {
            key = key.ToUpperInvariant();
            IsShifted = false;
        }
        else
        {
            key = key.ToLowerInvariant();
        }

        Entry = _replaceOnNextKey ? key : Entry + key;
        _replaceOnNextKey = false;
    }

    [RelayCommand]
    private void Backspace()
    {
        Entry = _replaceOnNextKey || Entry.Length == 0 ? string.Empty : Entry[..^1];
        _replaceOnNextKey = false;
    }

    [RelayCommand]
    private void Clear()
    {
        Entry = string.Empty;
        _replaceOnNextKey = false;
    }

    [RelayCommand]
    private void Shift()
    {
        IsShifted = !IsShifted;
    }

    [RelayCommand]
    private void ToggleHideEntryText()
    {
        HideEntryText = !HideEntryText;
    }

    [RelayCommand]
    private void Accept()
    {
        var validation = ValidateCallback?.Invoke(Entry);
        if (validation is { IsValid: false })
        {
            ValidationMessage = validation.ValidationMessage ?? "Invalid entry";
            return;
        }

        ValidationMessage = null;
        AcceptedCallback?.Invoke(MessageBoxDialogResult.Okay);
    }

    [RelayCommand]
    private void Cancel()
    {
        ValidationMessage = null;
        AcceptedCallback?.Invoke(MessageBoxDialogResult.Cancel);
    }
}
