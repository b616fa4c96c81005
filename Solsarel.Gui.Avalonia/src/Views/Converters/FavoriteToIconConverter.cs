using System.Globalization;
using Avalonia.Data.Converters;
using Material.Icons;

namespace Solsarel.Gui.Avalonia.Views.Converters;

/// <summary>
/// A favorite shows a filled star, anything else an outlined one.
/// </summary>
public class FavoriteToIconConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return CommonIcons.FromKind(value is true ? MaterialIconKind.Star : MaterialIconKind.StarOutline);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
