/*
 * Sets up the desktop app at startup and builds its slider control theme in code.
 * OnFrameworkInitializationCompleted registers settings for app data and two SQLite databases,
 * repositories, serial-port and industrial-bus services, and a TCP hub into one ServiceCollection.
 * It sets the Russian culture and measures the screen, then hands the collection to Di to add its
 * own registrations. Only then does it build the provider and open MainWindow with it. The slider
 * theme pairs a track-button theme with a horizontal template whose named parts the theme's nested
 * styles target.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using Solsarel.Core.Configurations;
using Solsarel.Core.Configurations.Managers;
using Solsarel.Core.Di;
using Solsarel.Core.Services.Api;
using Solsarel.Data.Legacy;
using Solsarel.Data.Repositories;
using Solsarel.Gui.Avalonia.Services.Api;
using Solsarel.Industrial.Bus.Adt;
using Solsarel.Industrial.Bus.Devices.Iozks;
using Solsarel.M50.Desktop.Migrations;
using Solsarel.M50.Desktop.Services.Adt;
using Solsarel.M50.Desktop.Services.Socket;
using Solsarel.M50.Desktop.Views.Main;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using SkiaSharp;
using System.Globalization;
using System.Reflection;

namespace Solsarel.M50.Desktop;

public partial class App : Avalonia.Application
{
    public override void Initialize()
    {
    }

    /// <summary>
    /// Because this is async void, Avalonia's call returns at the first await that does not finish
    /// synchronously, and the rest of the method, including setting MainWindow, runs later as a
    /// continuation.
    /// </summary>
    public override async void OnFrameworkInitializationCompleted()
    {
        var services = new ServiceCollection();
        services.UserAvaloniaServices(new VersionProvider(Assembly.GetExecutingAssembly()));
        services.AddSingleton(new ApplicationDataConf()
        {
            Key = "deltalab",
            Provider = "unitest",
        });

        // Both SqliteConf instances are registered under the same service type, so a plain
        // SqliteConf dependency resolves to the last one ("deltalab_temp"), while
        // IEnumerable<SqliteConf> yields both in order.
        services.AddSingleton(new SqliteConf()
        {
            Key = "deltalab",
            Provider = "unitest",

            DataDir = "database",
            Name = "deltalab.db",
        });

        services.AddSingleton(new SqliteConf()
        {
            Key = "deltalab_temp",
            Provider = "unitest",

            DataDir = "database",
            Name = "deltalab_temp.db",
        });


        services.AddSingleton<IStartupMigration, StartupMigration>();



        services.AddSingleton<PlatformService>();
        services.AddSingleton<ApiPlatformService>();


        services.AddSingleton<DbContextDb, DbContextApplicationTemp>();

        // One semaphore with a single slot is created here and captured by the factory, so the
        // singleton RepositoryConfService gets this same lock when it is built.
        var lockConf = new SemaphoreSlim(1, 1);
        services.AddSingleton(sp =>
        {
            return new RepositoryConfService(lockConf);
        });

        // Open-generic registration: each closed IRepositoryService<T> resolves to its own
        // singleton RepositoryService<T>.
        services.AddSingleton(typeof(IRepositoryService<>), typeof(RepositoryService<>));


        services.AddSingleton<ComPortsService>();


        // The same conf instance is registered and captured by the factories below, so they read
        // PortName and ModbusDeviceId when first resolved, not now.
        var conf = new DriverModbusDs2Conf()
        {
            VirutalIo = true,
            VirutalAdtDs2 = true,

        };
        services.AddSingleton(conf);

        services.AddSingleton(sp =>
        {
            return new AdtIndustrialBusService(sp.GetRequiredService<AdtNLogger>(), conf.PortName);
        });

        services.AddSingleton<AdtReverseInternalModbus>(sp =>
        {
            return new AdtReverseInternalModbus(sp.GetRequiredService<AdtIndustrialBusService>(), conf.ModbusDeviceId);
        });


        services.AddSingleton<WatchTcpSupervisorHub>();


        // Becomes the default culture and UI culture for threads in the app, which governs number
        // and date formatting and resource lookup.
        CultureInfo culture1 = new CultureInfo("ru");

        CultureInfo.DefaultThreadCurrentCulture = culture1;
        CultureInfo.DefaultThreadCurrentUICulture = culture1;

        bool isFullScreenWeb = false;
        var outsideWidth = 1024;
        var outsideHeight = 600;

        // Starts from 1024x600 and switches to the primary screen's size in logical pixels when a
        // main window with a screen is already present. For example, 1920x1080 at scaling 1.5
        // gives 1280x720.
        if (this.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var screen = desktop.MainWindow?.Screens?.Primary;
            if (screen != null)
            {
                var bounds = screen.Bounds;
                var scale = screen.Scaling;
                outsideWidth = (int)(bounds.Width / scale);
                outsideHeight = (int)(bounds.Height / scale);
            }
        }



        Di di = new Di(outsideWidth, outsideHeight, isFullScreenWeb, services);
        // Must be awaited before BuildServiceProvider, because registrations added after the
        // provider is built would not be part of it.
        await di.RegisterCustomGlobal();

        // ValidateOnBuild makes the build throw if any registered service has a constructor
        // dependency that cannot be resolved.
        var serviceProvider = services.BuildServiceProvider(new ServiceProviderOptions()
        {
            ValidateOnBuild = true
        });

        var dbFactory = serviceProvider.GetRequiredService<IDesktopFactory<DbForm>>();
        if (!dbFactory.IsFirst())
        {

        }

        di.LocaterWorks.Feed(new ArguementMainApp()
        {
            IsAppStartup = true
        });






        if (this.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktopApp)
        {

            // Creates MainWindow only if the current main window is not one already, so a second
            // pass does not replace an existing window.
            if (desktopApp.MainWindow is not MainWindow)
            {


                var window = new MainWindow(serviceProvider);

                var lifetime = (IClassicDesktopStyleApplicationLifetime)ApplicationLifetime!;
                lifetime.MainWindow = window;
            }
        }



        base.OnFrameworkInitializationCompleted();
    }

    private ControlTheme CreateSliderRepeatTrackTheme()
    {
        var theme = new ControlTheme(typeof(RepeatButton));
        // Alpha 0x00 makes this a fully transparent fill, so the track halves on either side of
        // the thumb draw nothing themselves.
        theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
        theme.Setters.Add(new Setter(InputElement.FocusableProperty, false));
        theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ThemeBorderLowBrush")));
        // The template is just a Border whose background follows the button's Background, so the
        // button shows no content.
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<RepeatButton>((_, _) => new Border
        {
            [!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
        })));
        return theme;
    }

    private ControlTheme CreateSliderTheme()
    {
        var theme = new ControlTheme(typeof(Slider));

        // Slider sets the :horizontal and :vertical pseudo-classes from its Orientation, which
        // picks which template and minimum size apply.
        var horizontal = new Style(x => x.Nesting().Class(":horizontal"));
        horizontal.Setters.Add(new Setter(Layoutable.MinWidthProperty, 40d));
        horizontal.Setters.Add(new Setter(Layoutable.MinHeightProperty, 20d));
        horizontal.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Slider>(BuildHorizontalSliderTemplate)));
        theme.Children.Add(horizontal);

        var vertical = new Style(x => x.Nesting().Class(":vertical"));
        vertical.Setters.Add(new Setter(Layoutable.MinWidthProperty, 20d));
        vertical.Setters.Add(new Setter(Layoutable.MinHeightProperty, 40d));
        vertical.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Slider>(BuildVerticalSliderTemplate)));
        theme.Children.Add(vertical);

        // The Track's range follows the Slider. Value is two-way so that dragging the thumb writes
        // the new position back into Slider.Value.
        var trackStyle = new Style(x => x.Nesting().Template().OfType(typeof(Track)).Name("PART_Track"));
        trackStyle.Setters.Add(new Setter(Track.MinimumProperty, new TemplateBinding(RangeBase.MinimumProperty)));
        trackStyle.Setters.Add(new Setter(Track.MaximumProperty, new TemplateBinding(RangeBase.MaximumProperty)));
        trackStyle.Setters.Add(new Setter(Track.ValueProperty, new TemplateBinding(RangeBase.ValueProperty) { Mode = BindingMode.TwoWay }));
        theme.Children.Add(trackStyle);

        var trackBackgroundStyle = new Style(x => x.Nesting().Template().OfType(typeof(Border)).Name("TrackBackground"));
        trackBackgroundStyle.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2, 2, 2, 2)));
        trackBackgroundStyle.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("ThemeBorderLowBrush")));
        theme.Children.Add(trackBackgroundStyle);

        var tickBarStyle = new Style(x => x.Nesting().Template().OfType(typeof(TickBar)));
        tickBarStyle.Setters.Add(new Setter(TickBar.TicksProperty, new TemplateBinding(Slider.TicksProperty)));
        theme.Children.Add(tickBarStyle);

        // Targets the Grid that the template registers as "grid", so it dims the whole slider
        // while the control is disabled.
        var disabledStyle = new Style(x => x.Nesting().Class(":disabled").Template().OfType(typeof(Grid)).Name("grid"));
        disabledStyle.Setters.Add(new Setter(Visual.OpacityProperty, new DynamicResourceExtension("ThemeDisabledOpacity")));
        theme.Children.Add(disabledStyle);

        return theme;
    }

    /// <summary>
    /// Builds three auto-height rows. The track background and the Track both sit in row 1, with a
    /// minimum height of 20, so the thumb is drawn over the 4-pixel bar.
    /// </summary>
    private Control BuildHorizontalSliderTemplate(Slider slider, INameScope scope)
    {
        var grid = new Grid
        {
            Name = "grid",
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto) { MinHeight = 20 },
                new RowDefinition(GridLength.Auto),
            },
        };
        // Registering each part in the name scope lets the theme's Name-based styles find it, and
        // lets Slider look up the PART_Track and PART_ buttons when the template is applied.
        scope.Register("grid", grid);

        var trackBackground = new Border
        {
            Name = "TrackBackground",
            Height = 4,
            Margin = new Thickness(17, 0, 17, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetRow(trackBackground, 1);
        scope.Register("TrackBackground", trackBackground);
        grid.Children.Add(trackBackground);

        // The theme is looked up by key from resources reachable from the App; if none is found,
        // the as cast leaves Theme null.
        var decreaseButton = new RepeatButton
        {
            Name = "PART_DecreaseButton",
            Theme = this.FindResource("SliderRepeatTrackTheme") as ControlTheme,
        };
        scope.Register("PART_DecreaseButton", decreaseButton);

        var increaseButton = new RepeatButton
        {
            Name = "PART_IncreaseButton",
            Theme = this.FindResource("SliderRepeatTrackTheme") as ControlTheme,
        };
        scope.Register("PART_IncreaseButton", increaseButton);

        // The thumb takes up at least 45x45 around a 35-pixel circle filled with the accent brush.
        var thumb = new Thumb
        {
            Name = "thumb",
            MinWidth = 45,
            MinHeight = 45,
            Template = new FuncControlTemplate<Thumb>((_, _) => new Grid
            {
                Children =
                {
                    new Ellipse
                    {
                        Width = 35,
                        Height = 35,
                        [!Shape.FillProperty] = new DynamicResourceExtension("ThemeAccentBrush"),
                    },
                },
            }),
        };
        scope.Register("thumb", thumb);

        // The Track places the thumb between the decrease and increase buttons according to Value,
        // and its direction follows the slider's IsDirectionReversed.
        var track = new Track
        {
            Name = "PART_Track",
            Orientation = Orientation.Horizontal,
            DecreaseButton = decreaseButton,
            IncreaseButton = increaseButton,
            Thumb = thumb,
            [!Track.IsDirectionReversedProperty] = new TemplateBinding(Slider.IsDirectionReversedProperty),
        };
        Grid.SetRow(track, 1);
        scope.Register("PART_Track", track);
        grid.Children.Add(track);

        return grid;
    }
}
