using Avalonia.Controls;
using Avalonia.Input;

namespace Solsarel.Gui.Avalonia.VirtualKeyboard;

public enum VirtualKeyboardCloseType
{
    Enter,
    Cancel,
    // Callers name the accepting close by these names too.
    AcceptChangeAndClose = Enter,
    Okay = Enter
}
/// <summary>
/// Holds one modifier state at a time, since this enum has no Flags attribute.
/// </summary>
public enum VirtualKeyboardState
{
    Default, Shift, Capslock, AltCtrl
}
public enum VirtualKeyboardType
{
    /// <summary>
    /// 标准键盘
    /// </summary>
    Standard,
    /// <summary>
    /// 数字键盘
    /// </summary>
    NumericOnly,
    /// <summary>
    /// 小计算器键盘
    /// </summary>
    SmallCalculator,

    // Names callers use for the letter keyboard.
    Alphanumeric = Standard,
    AlphaNumeric = Standard,
    FullAlpha = Standard,
    Normal = Standard,
    InputPanel = Standard,
    None = Standard,

    // Names callers use for the number pad.
    Numeric = NumericOnly,
    IntKeypad = NumericOnly,
    DecimalMetric = NumericOnly,
    Numerical = NumericOnly,
    NumericDecimal = NumericOnly,
    Numpad = NumericOnly,
    Dial = NumericOnly,
    Basic = NumericOnly
}
