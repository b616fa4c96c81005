using CommunityToolkit.Mvvm.ComponentModel;
using Solsarel.Core;
using Solsarel.Gui.Avalonia.VirtualKeyboard;

namespace Solsarel.Gui.Avalonia.Controls;

/// <summary>
/// A titled text entry. Every change of Value, typed or set in code, is passed to ChangedCallback.
/// The VirtualKeyboardTag goes into the text box's Tag, where the on-screen keyboard reads it.
/// </summary>
public partial class TitledTextBoxEntryVm : ViewModelBase
{
    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private string? _value;
    [ObservableProperty] private bool _isReadOnly;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayPasswordChar))]
    private bool _isPassword;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayPasswordChar))]
    private char _passwordChar = '*';

    [ObservableProperty] private bool _centerContent;
    [ObservableProperty] private VirtualKeyboardTag? _virtualKeyboardTag;

    public Action<string>? ChangedCallback { get; set; }

    /// <summary>
    /// The character the text box masks with; '\0' shows the text.
    /// </summary>
    public char DisplayPasswordChar => IsPassword ? PasswordChar : '\0';

    partial void OnValueChanged(string? value)
    {
        ChangedCallback?.Invoke(value ?? string.Empty);
    }
}
