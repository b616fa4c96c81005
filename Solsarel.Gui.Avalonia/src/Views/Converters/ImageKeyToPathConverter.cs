using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Platform;

namespace Solsarel.Gui.Avalonia.Views.Converters;

/// <summary>
/// Maps an image key such as "round_tube_profile" to the application's svg asset
/// avares://Solsarel.M50.Desktop/Assets/{key}.svg. An empty key, or one whose asset is not shipped,
/// gives no image.
/// </summary>
public class ImageKeyToPathConverter : IValueConverter
{
    private const string AssetRoot = "avares://Solsarel.M50.Desktop/Assets/";

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string key || string.IsNullOrWhiteSpace(key))
            return null;

        var path = AssetRoot + key + ".svg";
        return AssetLoader.Exists(new Uri(path)) ? path : null;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
