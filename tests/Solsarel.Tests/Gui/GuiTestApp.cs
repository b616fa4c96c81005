using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Themes.Simple;
using Solsarel.Core.Dialog;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.Gui.Avalonia.Views.Converters;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Solsarel.Tests.Gui.GuiTestApp))]

namespace Solsarel.Tests.Gui;

/// <summary>
/// The headless application the Gui tests run in: the app's theme, the keyed converters the views
/// use and a ViewLocator with the Gui views, as the M50 app sets them up.
/// </summary>
public class GuiTestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<GuiTestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize()
    {
        Styles.Add(new SimpleTheme());
        Styles.Add(new StyleInclude(new Uri("avares://Solsarel.Tests/"))
        {
            Source = new Uri("avares://Avalonia.Controls.TreeDataGrid/Themes/Fluent.axaml")
        });
        // The Fluent colours the TreeDataGrid styles take, as App.axaml gives them.
        Resources["SystemAccentColor"] = Color.Parse("#FF0078D7");
        Resources["SystemBaseHighColor"] = Color.Parse("#FF000000");
        Resources["SystemBaseMediumLowColor"] = Color.Parse("#66000000");
        Resources["SystemListLowColor"] = Color.Parse("#19000000");
        Resources["FileDialogNodeTypeToIconConverter"] = new FileDialogNodeTypeToIconConverter();

        var viewLocator = new ViewLocator();
        viewLocator.RegisterViewFactory(typeof(MessageBoxDialogVm), () => new MessageBoxDialogView());
        viewLocator.RegisterViewFactory(typeof(TitledTextBoxEntryVm), () => new TitledTextBoxEntryView());
        DataTemplates.Add(viewLocator);
    }
}
