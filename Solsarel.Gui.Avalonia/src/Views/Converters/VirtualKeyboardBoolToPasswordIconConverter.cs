using System.Globalization;
using Avalonia.Data.Converters;
using Material.Icons;

namespace Solsarel.Gui.Avalonia.Views.Converters;

/// <summary>
/// The keyboard's show/hide button: an eye while the entry is hidden (press to show it), a crossed
/// eye while it is shown.
/// </summary>
public class VirtualKeyboardBoolToPasswordIconConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return CommonIcons.FromKind(value is true ? MaterialIconKind.Eye : MaterialIconKind.EyeOff);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
