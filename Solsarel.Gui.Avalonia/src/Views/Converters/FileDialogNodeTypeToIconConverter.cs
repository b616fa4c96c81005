using System.Globalization;
using Avalonia.Data.Converters;
using Solsarel.Core.Files;

namespace Solsarel.Gui.Avalonia.Views.Converters;

/// <summary>
/// A directory row shows a folder, a file row a file.
/// </summary>
public class FileDialogNodeTypeToIconConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is FileRepositoryNodeType.Directory ? CommonIcons.FolderIconStreamData : CommonIcons.FileIconStreamData;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
