/*
 * Skips saving application settings while Avalonia reports design mode, so designer previews never
 * write the settings file; otherwise the base handler saves normally.
 */
namespace Solsarel.M50.Desktop.Configuration;

using Avalonia.Controls;
using Solsarel.Core.Configuration;
using Solsarel.Core.DependencyInjection;

public class AvaloniaSafeApplicationSettingsFileHandler(ITypeFinder typeFinder) : ApplicationSettingsFileHandler(typeFinder)
{
    public override async Task SaveAsync(ApplicationSettings item, string? path = null)
    {
        if (Design.IsDesignMode)
            return;

        await base.SaveAsync(item, path);
    }
}
