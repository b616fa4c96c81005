using System.Globalization;
using Avalonia.Data.Converters;
using Material.Icons;

namespace Solsarel.Gui.Avalonia.Views.Converters;

/// <summary>
/// Maps an icon key (a Material Design icon name such as "WrenchCog") to its geometry. A key that
/// names no icon gives no icon.
/// </summary>
public class StringToIconDataConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string key || !Enum.TryParse(key, out MaterialIconKind kind))
            return null;

        return CommonIcons.FromKind(kind);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
