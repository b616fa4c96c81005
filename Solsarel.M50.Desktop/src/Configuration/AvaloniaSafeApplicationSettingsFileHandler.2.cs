/*
 * Skips saving application settings while Avalonia reports design mode, for example in the
 * designer previewer. Otherwise it passes the item and the optional path to the base handler's
 * save.
 */
using Solsarel.Core.Configuration;
using Solsarel.Core.DependencyInjection;
using System.Threading.Tasks;
using Solsarel.Core.Serialize;
using Avalonia.Controls;

namespace Solsarel.M50.Desktop.Configuration;

public class AvaloniaSafeApplicationSettingsFileHandler : ApplicationSettingsFileHandler
{
    public AvaloniaSafeApplicationSettingsFileHandler(ITypeFinder typeFinder) : base(typeFinder)
    {
    }

    public override async Task SaveAsync(ApplicationSettings item, string? path = null)
    {
        if (Design.IsDesignMode)
            return;
        await base.SaveAsync(item, path);
    }
}
