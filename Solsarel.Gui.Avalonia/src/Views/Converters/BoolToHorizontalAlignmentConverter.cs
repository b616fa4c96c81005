using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Layout;

namespace Solsarel.Gui.Avalonia.Views.Converters;

/// <summary>
/// True centres the content, false keeps it at the left.
/// </summary>
public class BoolToHorizontalAlignmentConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is true ? HorizontalAlignment.Center : HorizontalAlignment.Left;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
