/*
 * Sets up the Avalonia application in two phases, with Initialize running before
 * OnFrameworkInitializationCompleted. Initialize routes core UI callbacks onto the UI dispatcher
 * and builds the styling in code: SimpleTheme plus a default Slider theme with a large round
 * thumb. OnFrameworkInitializationCompleted works out the runtime from the kind of application
 * lifetime, then builds logging settings, system parameters and paths and the data store. It
 * registers the store's repositories and their sub-storages, along with bus, deployment and UI
 * services, as singletons. It then builds the provider and publishes it through static members
 * (CompiledBindings, ActiveProcessService) for the rest of the app.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Core.Plugins;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Themes.Simple;
using Avalonia.Threading;
using Solsarel.Core.Config;
using Solsarel.Core.M50;
using Solsarel.Core.M50.Ecam;
using Solsarel.Core.Mvvm.Bindings;
using Solsarel.Data.M50;
using Solsarel.Data.M50.Interlinks;
using Solsarel.Data.M50.Interlinks.Root;
using Solsarel.Data.M50.Masses.Deers;
using Solsarel.Data.M50.Masses.Particulars.Corridor;
using Solsarel.Data.M50.Masses.Particulars.Ecams;
using Solsarel.Data.M50.Masses.Particulars.Pontoons;
using Solsarel.Data.M50.Masses.ThreeKs.ThreeKs;
using Solsarel.Data.M50.Particulars.Corridors;
using Solsarel.Data.M50.Particulars.Ecams;
using Solsarel.Data.M50.Particulars.Pontoons;
using Solsarel.Data.M50.System;
using Solsarel.Data.M50.ThreeKs.ThreeKs;
using Solsarel.Domain.Core.Results;
using Solsarel.Domain.M50.Dto.Interlinks;
using Solsarel.Domain.M50.Dto.Masses.Deers;
using Solsarel.Domain.M50.Dto.Masses.Schedules;
using Solsarel.Domain.M50.Dto.Masses.ThreeKs;
using Solsarel.Domain.M50.Roots.Dtos;
using Solsarel.Gui.Avalonia.GlobalErrors;
using Solsarel.Gui.Avalonia.Menu;
using Solsarel.Gui.Avalonia.ViewModels.Dialogs;
using Solsarel.Industrial.Bus;
using Solsarel.M50.Desktop.Navigation;
using Solsarel.M50.Desktop.Services;
using Solsarel.M50.Desktop.Services.Bridges;
using Solsarel.M50.Desktop.Services.Casts;
using Solsarel.M50.Desktop.Services.Deployment;
using Solsarel.M50.Desktop.Services.Deployment.Bridges;
using Solsarel.M50.Desktop.Services.Deployment.Files;
using Solsarel.M50.Desktop.Services.Deployment.Roots;
using Solsarel.M50.Desktop.Services.Deployment.Serials;
using Solsarel.M50.Desktop.Services.Display;
using Solsarel.M50.Desktop.Services.GlobalErrors;
using Solsarel.M50.Desktop.Services.Grouping;
using Solsarel.M50.Desktop.State;
using Solsarel.M50.Desktop.Mvvm.Interlinks;
using Solsarel.M50.Desktop.Mvvm.Masses.Deers;
using Solsarel.M50.Desktop.Mvvm.Masses.Particulars.Corridor;
using Solsarel.M50.Desktop.Mvvm.Masses.Particulars.Ecams;
using Solsarel.M50.Desktop.Mvvm.Masses.Particulars.Pontoons;
using Solsarel.M50.Desktop.Masses.Schedules.Mvvm;
using Solsarel.M50.Desktop.Mvvm.Masses.ThreeKs;
using Solsarel.M50.Desktop.ViewModels;
using Solsarel.M50.Desktop.ViewModels.Available;
using Solsarel.M50.Desktop.ViewModels.Deers;
using Solsarel.M50.Desktop.ViewModels.Dialogs;
using Solsarel.M50.Desktop.ViewModels.Ecams;
using Solsarel.M50.Desktop.ViewModels.Hubs;
using Solsarel.M50.Desktop.ViewModels.Hubs.Interlinks;
using Solsarel.M50.Desktop.ViewModels.Newlys;
using Solsarel.M50.Desktop.ViewModels.ThreeKs;
using Solsarel.M50.Desktop.Windows;
using Solsarel.M50.Desktop.Windows.Ecams;
using Solsarel.M50.Desktop.Windows.Interlinks;
using Solsarel.M50.Desktop.Windows.Interlinks.Masses;
using Solsarel.M50.Desktop.Windows.Interlinks.Specializations;
using Solsarel.M50.Desktop.Windows.Pontoons;
using Solsarel.M50.Desktop.Windows.ThreeKs;
using Solsarel.App.Logs;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using LogLevel = Serilog.Events.LogEventLevel;

// ReSharper disable IdentifierTypo

namespace Solsarel.M50.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Everything here is built in code rather than XAML, and it runs before
    /// OnFrameworkInitializationCompleted.
    /// </summary>
    public override void Initialize() {
        // Core code hands UI work to UiMessaging.UiInvoker. Post queues the action at Normal
        // priority and returns at once, so a background caller never blocks, and the action runs
        // later on the UI thread.
        UiMessaging.UiInvoker =
            coreAction => Dispatcher.UIThread.Post(coreAction, DispatcherPriority.Normal);

        // The theme is added first because the dynamic resource keys used below
        // (ThemeBorderLowBrush, ThemeAccentBrush, ThemeDisabledOpacity) are resolved at runtime
        // from resources in scope, such as the ones SimpleTheme supplies.
        Styles.Add(new SimpleTheme());
        // These keys only affect templates that look them up. The Slider template below fills its
        // thumb from ThemeAccentBrush instead.
        Resources["SliderThumbForegroundPointerOver"] = new SolidColorBrush(Colors.Red);
        Resources["SliderThumbForegroundPressed"] = new SolidColorBrush(Colors.Green);

        // Theme for the two track RepeatButtons. The background is transparent and the template is
        // a bare Border bound to that background, so each button is an invisible hit area on its
        // side of the thumb. FocusableProperty false keeps keyboard focus off them.
        var sliderRepeatTrackTheme = new ControlTheme(typeof(RepeatButton)) {
            Setters = {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                new Setter(InputElement.FocusableProperty, false),
                new Setter {
                    Property = TemplatedControl.ForegroundProperty,
                    Value = new DynamicResourceExtension("ThemeBorderLowBrush")
                },
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate((templatedParent, scope) => new Border {
                    [!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty)
                }))
            }
        };
        // The theme is stored under a key for other lookups, but the Slider template below uses
        // the local variable directly.
        Resources["SliderRepeatTrackTheme"] = sliderRepeatTrackTheme;

        // Keying the theme by typeof(Slider) makes it the default for every Slider with no
        // explicit Theme. Nested styles choose the template by the :horizontal or :vertical
        // pseudo-class. They also bind the Track's Minimum and Maximum to the Slider, and its
        // Value TwoWay, so dragging the thumb writes back to Slider.Value. They set the track
        // border stroke and the tick bar's ticks, and they dim the root when the Slider is
        // disabled.
        Resources[typeof(Slider)] = new ControlTheme(typeof(Slider)) {
            Children = {
                new Style(x => x.Nesting().Class(":horizontal")) {
                    // The horizontal layout has three auto rows, with the middle row at least 20
                    // high holding the background line and the Track. RegisterInNameScope makes
                    // the named parts findable. Slider looks up the PART_ names, and the nested
                    // styles match "PART_Track", "TrackBackground" and "grid".
                    Setters = {
                        new Setter(Layoutable.MinWidthProperty, 40.0),
                        new Setter(Layoutable.MinHeightProperty, 20.0),
                        new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate((templatedParent, scope) => new Grid {
                            Name = "grid",
                            RowDefinitions = new RowDefinitions {
                                new RowDefinition(GridLength.Auto),
                                new RowDefinition {
                                    Height = GridLength.Auto,
                                    MinHeight = 20.0
                                },
                                new RowDefinition(GridLength.Auto)
                            },
                            Children = {
                                new Border {
                                    // A 4-high line, centred vertically and inset 17 on each side.
                                    // It comes before the Track in Children, so the Grid draws it
                                    // underneath.
                                    Name = "TrackBackground",
                                    [Grid.RowProperty] = 1,
                                    Height = 4.0,
                                    Margin = new Thickness(17.0, 0.0, 17.0, 0.0),
                                    VerticalAlignment = VerticalAlignment.Center
                                }.RegisterInNameScope(scope),
                                new Track {
                                    Name = "PART_Track",
                                    [Grid.RowProperty] = 1,
                                    [!Track.IsDirectionReversedProperty] = new TemplateBinding(Slider.IsDirectionReversedProperty),
                                    Orientation = Orientation.Horizontal,
                                    DecreaseButton = new RepeatButton {
                                        Name = "PART_DecreaseButton",
                                        Theme = sliderRepeatTrackTheme
                                    }.RegisterInNameScope(scope),
                                    IncreaseButton = new RepeatButton {
                                        Name = "PART_IncreaseButton",
                                        Theme = sliderRepeatTrackTheme
                                    }.RegisterInNameScope(scope),
                                    Thumb = new Thumb {
                                        Name = "thumb",
                                        MinWidth = 45.0,
                                        MinHeight = 45.0,
                                        Template = new FuncControlTemplate((thumbParent, thumbScope) => new Grid {
                                            Children = {
                                                new Ellipse {
                                                    // A 35×35 dot inside a thumb of at least 45×45, so
                                                    // the area that takes input is larger than the
                                                    // visible circle. The fill is dynamic, so it follows
                                                    // changes to ThemeAccentBrush.
                                                    Width = 35.0,
                                                    Height = 35.0,
                                                    [!Shape.FillProperty] = new DynamicResourceExtension("ThemeAccentBrush")
                                                }
                                            }
                                        })
                                    }.RegisterInNameScope(scope)
                                }.RegisterInNameScope(scope)
                            }
                        }.RegisterInNameScope(scope)))
                    }
                },
                new Style(x => x.Nesting().Class(":vertical")) {
                    Setters = {
                        new Setter(Layoutable.MinWidthProperty, 20.0),
                        new Setter(Layoutable.MinHeightProperty, 40.0),
                        new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate((templatedParent, scope) => new Grid {
                            RowDefinitions = new RowDefinitions {
                                new RowDefinition(GridLength.Auto),
                                new RowDefinition {
                                    Height = GridLength.Auto,
                                    MinHeight = 20.0
                                },
                                new RowDefinition(GridLength.Auto)
                            },
                            Children = {
                                new Border {
                                    // In the vertical layout the line is 4 wide and inset 17 top
                                    // and bottom. Unlike the horizontal layout, this Track gets no
                                    // thumb or repeat buttons, and the root Grid has no name. That
                                    // means the :disabled opacity style matches only the
                                    // horizontal layout.
                                    Name = "TrackBackground",
                                    [Grid.ColumnProperty] = 1,
                                    Width = 4.0,
                                    Margin = new Thickness(0.0, 17.0, 0.0, 17.0),
                                    HorizontalAlignment = HorizontalAlignment.Center
                                }.RegisterInNameScope(scope),
                                new Track {
                                    Name = "PART_Track",
                                    [Grid.ColumnProperty] = 1,
                                    [!Track.IsDirectionReversedProperty] = new TemplateBinding(Slider.IsDirectionReversedProperty),
                                    Orientation = Orientation.Vertical
                                }.RegisterInNameScope(scope)
                            }
                        }))
                    }
                },
                new Style(x => x.Nesting().Template().OfType<Track>().Name("PART_Track")) {
                    Setters = {
                        new Setter(Track.MinimumProperty, new TemplateBinding(RangeBase.MinimumProperty)),
                        new Setter(Track.MaximumProperty, new TemplateBinding(RangeBase.MaximumProperty)),
                        new Setter(Track.ValueProperty, new TemplateBinding(RangeBase.ValueProperty) {
                            Mode = BindingMode.TwoWay
                        })
                    }
                },
                new Style(x => x.Nesting().Template().OfType<Border>().Name("TrackBackground")) {
                    Setters = {
                        new Setter(Border.BorderThicknessProperty, new Thickness(2, 2, 2, 2)),
                        new Setter {
                            Property = Border.BorderBrushProperty,
                            Value = new DynamicResourceExtension("ThemeBorderLowBrush")
                        }
                    }
                },
                new Style(x => x.Nesting().Template().OfType<TickBar>()) {
                    Setters = {
                        new Setter(TickBar.TicksProperty, new TemplateBinding(Slider.TicksProperty))
                    }
                },
                new Style(x => x.Nesting().Class(":disabled").Template().OfType<Grid>().Name("grid")) {
                    Setters = {
                        new Setter {
                            // Disabled opacity comes from the ThemeDisabledOpacity resource and
                            // applies to the whole named root Grid, which includes the line, the
                            // track and the thumb.
                            Property = Visual.OpacityProperty,
                            Value = new DynamicResourceExtension("ThemeDisabledOpacity")
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// By this point Avalonia has attached ApplicationLifetime, and the switch below depends on it.
    /// The service container is built here, before the base call at the end.
    /// </summary>
    public override void OnFrameworkInitializationCompleted() {
        // Line below is needed to remove Avalonia data validation.
        // Without this line you will get duplicate validations from both Avalonia and CT
        BindingPlugins.DataValidators.RemoveAt(0);

        // This configuration is only handed to LogSettings, which builds the logger and the app
        // names from it.
        var config = ConfigurationHelper.BuildJsonConfiguration();
        var services = new ServiceCollection();

        // Every branch that does not throw assigns appName, so it is always set once the switch is
        // done.
        string appName;
        // LocalAppData is the default runtime, and only the Android branch changes it.
        var systemRuntime = SystemRuntime.LocalAppData;
        // Cases are tested in order, so a lifetime that implements both interfaces would be
        // treated as single-view.
        switch (ApplicationLifetime) {
            // Single-view is taken as Android. That choice switches off file logging and debug
            // level, and gives the store its parameterless constructor.
            case ISingleViewApplicationLifetime:
                // Android
                appName = "M50.Android";
                // Android is the one value that changes the results of HaveWriteLog, HaveToDebug
                // and the UpdateConnectionString argument.
                systemRuntime = SystemRuntime.Android;
                break;
            // Classic desktop lifetimes implement this interface and land here, keeping runtime
            // LocalAppData.
            case IControlledApplicationLifetime:
                // Avalonia.X11, Avalonia.Direct2D1, Avalonia.Win32 @ Windows/Linux
                appName = "M50.Desktop";
                break;
            // Any other lifetime stops startup here, before anything is registered.
            default:
                throw new InvalidOperationException(
                    $"Case '{ApplicationLifetime.GetType()}' of ApplicationLifetime not implemented.");
        }

        // For LocalAppData the log is written to a file at Debug level. On Android there is no
        // file log and the level is Information.
        var logSettings = new LogSettings(config, appName) {
            LocalSettingsBaseDirectoryName = $"{appName}.Settings",
            WriteToFile = HaveWriteLog(systemRuntime),
            LoggingLevel = HaveToDebug(systemRuntime) ? LogLevel.Debug : LogLevel.Information
        };
        // The names returned here, not the raw appName, become AppName, AppGuid and
        // MigratorAppGuid, and the SQLite file name below is built from that AppName.
        var jd2Names = logSettings.AddJd2ModelNameToAppName();
        // This single logger factory is shared: UnitBusFactory gets a logger from it, and it is
        // published as CompiledBindings.LoggerFactory.
        var appLoggerFactory = logSettings.BuildLoggerFactory();

        // The settings directory name is taken from logSettings so both use the same name. On
        // desktop the directories come out as "M50.Desktop.Settings", "M50.Desktop.Transfer" and
        // "M50.Desktop.Files".
        var systemParams = new M50SystemParameters(systemRuntime) {
            AppName = jd2Names.AppName,
            AppGuid = jd2Names.AppGuid,
            MigratorAppGuid = jd2Names.MigratorAppGuid,
            // The four lines below will have meaning only in LocalAppData!!!
            LocalSettingsBaseDirectoryName = logSettings.LocalSettingsBaseDirectoryName,
            LocalSettingsFilename = "AppSettings.json",
            LocalTransferBaseDirectoryName = $"{appName}.Transfer",
            LocalFilesBaseDirectoryName = $"{appName}.Files"
        };
        // Registered as an instance, so the container returns this object and does not construct a
        // new one.
        services.AddSingleton(systemParams);
        // The same paths object is also used directly below for the transfer domain and the
        // database file location.
        var systemPaths = new M50SystemPaths(systemParams);
        // The paths are registered only as ISystemPaths, so a request for the concrete
        // M50SystemPaths type would not resolve.
        services.AddSingleton<ISystemPaths>(systemPaths);

        // The domain shares the one paths instance with everything else, so all of them agree on
        // directories.
        var domain = new M50TransferDomain(systemPaths);
        services.AddSingleton(domain);

        // This snapshots the log settings as plain values so services can read the log directory,
        // level, template and file flag.
        services.AddSingleton(new LogParameters(logSettings.Directory, logSettings.LoggingLevel,
            logSettings.LoggingOutputTemplate, logSettings.WriteToFile));

        // Lower-cased to give a single consistent file name. For an AppName of "M50.Desktop" it
        // becomes "m50.desktop.database.sqlite".
        var sqliteFilename = $"{systemParams.AppName}.Database.sqlite".ToLowerInvariant();
        M50DataStore store1;
        // The same runtime test that controls file logging decides whether the store gets a file
        // path under LocalFilesDirectory. Android takes the parameterless constructor.
        if (HaveWriteLog(systemRuntime)) {
            var f = Path.Combine(systemPaths.LocalFilesDirectory, sqliteFilename);
            store1 = new M50DataStore(true, f);
        }
        else {
            store1 = new M50DataStore();
        }

        // The argument is true for every runtime except Android. With the current switch that
        // means true on desktop and false on Android.
        store1.UpdateConnectionString(systemRuntime != SystemRuntime.Android);
        // The store and its inner Store are registered as ready-made instances. Every repository
        // registration below reuses sub-objects of this one store, so they all share its state.
        services.AddSingleton(store1);
        services.AddSingleton(store1.Store);

        // Each AddSingleton(instance) call registers under the property's declared type. If two
        // properties share a type, resolving a single service returns the one registered last.
        services.AddSingleton(store1.TimezonesRepository);

        // The three relations are told apart by their generic message type, so each consumer
        // resolves its relation through IGroupRelation of the message it handles.
        services.AddSingleton<IGroupRelation<AnalogMessage>>(store1.MetersHolder.MetersAnalogRelations);
        services.AddSingleton<IGroupRelation<DigitalMessage>>(store1.MetersHolder.MetersDigitalRelations);
        services.AddSingleton<IGroupRelation<TwinMessage>>(store1.MetersHolder.MetersTwinsRelations);

        // From here on, each repository is registered together with the sub-storages and access
        // objects it exposes, so services can depend on a narrow part instead of the whole
        // repository.
        services.AddSingleton(store1.ConnectionSettingsRepository);
        services.AddSingleton(store1.ConnectionSettingsRepository.ConnectionsStorage);

        services.AddSingleton(store1.SpecializationsRepository);
        services.AddSingleton(store1.SpecializationsRepository.SpecializationsStorage.SpecializationStorage);
        services.AddSingleton(store1.SpecializationsRepository.SpecializationsStorage
            .MetersSpecializationsRelations);
        services.AddSingleton(store1.SpecializationsRepository.SpecializationsStorage
            .ConnectionsSpecializationsRelations);
        services.AddSingleton(store1.SpecializationsRepository.ConnectionSpecializationCellsAccess);

        // The mass repositories do not all expose the same parts. Deers has no MassesAccess or
        // SlotsStorage, and Schedules has SlotsStorage but no MassesAccess. Ecams, Pontoons,
        // Corridors and ThreeKs expose all five parts.
        services.AddSingleton(store1.MassesDeersRepository);
        services.AddSingleton(store1.MassesDeersRepository.MassStorage);
        services.AddSingleton(store1.MassesDeersRepository.MessagesMassesRelations);
        services.AddSingleton(store1.MassesDeersRepository.HolesStorage);

        services.AddSingleton(store1.MassesSchedulesRepository);
        services.AddSingleton(store1.MassesSchedulesRepository.MassStorage);
        services.AddSingleton(store1.MassesSchedulesRepository.MessagesMassesRelations);
        services.AddSingleton(store1.MassesSchedulesRepository.HolesStorage);
        services.AddSingleton(store1.MassesSchedulesRepository.SlotsStorage);

        services.AddSingleton(store1.MassesParticularsEcamsRepository);
        services.AddSingleton(store1.MassesParticularsEcamsRepository.MassStorage);
        services.AddSingleton(store1.MassesParticularsEcamsRepository.MessagesMassesRelations);
        services.AddSingleton(store1.MassesParticularsEcamsRepository.MassesAccess);
        services.AddSingleton(store1.MassesParticularsEcamsRepository.HolesStorage);
        services.AddSingleton(store1.MassesParticularsEcamsRepository.SlotsStorage);

        services.AddSingleton(store1.MassesParticularsPontoonsRepository);
        services.AddSingleton(store1.MassesParticularsPontoonsRepository.MassStorage);
        services.AddSingleton(store1.MassesParticularsPontoonsRepository.MessagesMassesRelations);
        services.AddSingleton(store1.MassesParticularsPontoonsRepository.MassesAccess);
        services.AddSingleton(store1.MassesParticularsPontoonsRepository.HolesStorage);
        services.AddSingleton(store1.MassesParticularsPontoonsRepository.SlotsStorage);

        services.AddSingleton(store1.MassesParticularsCorridorsRepository);
        services.AddSingleton(store1.MassesParticularsCorridorsRepository.MassStorage);
        services.AddSingleton(store1.MassesParticularsCorridorsRepository.MessagesMassesRelations);
        services.AddSingleton(store1.MassesParticularsCorridorsRepository.MassesAccess);
        services.AddSingleton(store1.MassesParticularsCorridorsRepository.HolesStorage);
        services.AddSingleton(store1.MassesParticularsCorridorsRepository.SlotsStorage);

        services.AddSingleton(store1.MassesThreeKsRepository);
        services.AddSingleton(store1.MassesThreeKsRepository.MassStorage);
        services.AddSingleton(store1.MassesThreeKsRepository.MessagesMassesRelations);
        services.AddSingleton(store1.MassesThreeKsRepository.MassesAccess);
        services.AddSingleton(store1.MassesThreeKsRepository.HolesStorage);
        services.AddSingleton(store1.MassesThreeKsRepository.SlotsStorage);

        // The main interlinks repository contributes itself and nine sub-objects.
        services.AddSingleton(store1.InterlinksInfosMainRepository);
        services.AddSingleton(store1.InterlinksInfosMainRepository.InterlinkInfoIdStorage);
        services.AddSingleton(store1.InterlinksInfosMainRepository.MacStorage);
        services.AddSingleton(store1.InterlinksInfosMainRepository.ErrorStorage);
        services.AddSingleton(store1.InterlinksInfosMainRepository.WrittenFieldStorage);
        services.AddSingleton(store1.InterlinksInfosMainRepository.WrittenIndicatorStorage);
        services.AddSingleton(store1.InterlinksInfosMainRepository.WrittenMessageStorage);
        services.AddSingleton(store1.InterlinksInfosMainRepository.FrontsStorage);
        services.AddSingleton(store1.InterlinksInfosMainRepository.ReferencesStorage);
        services.AddSingleton(store1.InterlinksInfosMainRepository.ConnectionsAccess);

        services.AddSingleton(store1.InterlinksInfosMassesRepository);
        services.AddSingleton(store1.InterlinksInfosMassesRepository.MassStorage);
        services.AddSingleton(store1.InterlinksInfosMassesRepository.MessagesMassesRelations);
        // The masses repository also exposes an InterlinkInfoIdStorage. If it has the same type as
        // the main repository's one, single resolution returns this later registration.
        services.AddSingleton(store1.InterlinksInfosMassesRepository.InterlinkInfoIdStorage);
        services.AddSingleton(store1.InterlinksInfosMassesRepository.InterlinkInfosMassesAccess);

        services.AddSingleton(store1.InterlinksControllersChannelsRepository);
        services.AddSingleton(store1.InterlinksControllersChannelsRepository.ControllersStorage);
        services.AddSingleton(store1.InterlinksControllersChannelsRepository.ChannelsStorage);
        services.AddSingleton(store1.InterlinksControllersChannelsRepository.ErrorsStorage);
        services.AddSingleton(store1.InterlinksControllersChannelsRepository.ControllersAccess);
        services.AddSingleton(store1.InterlinksControllersChannelsRepository.ChannelsAccess);

        services.AddSingleton(store1.InterlinksChecksRepository);
        services.AddSingleton(store1.InterlinksChecksRepository.CheckIterationsStorage);
        services.AddSingleton(store1.InterlinksChecksRepository.CheckIterationsAccess);

        services.AddSingleton(store1.RootsRepository);
        services.AddSingleton(store1.RootsRepository.MainStorage);
        services.AddSingleton(store1.RootsRepository.SegmentsStorage);
        services.AddSingleton(store1.RootsRepository.ChapterStorage);
        services.AddSingleton(store1.RootsRepository.ProfileStorage);
        services.AddSingleton(store1.RootsRepository.RootsAccess);

        services.AddSingleton(store1.DisplayRepository);

        // The bus factory is created eagerly with its own logger. Its BusModsCoordinator is
        // registered as the same instance the factory holds, so both share it.
        var factory = new UnitBusFactory(appLoggerFactory.CreateLogger<UnitBusFactory>());
        services.AddSingleton<IUnitBusFactory>(factory);
        services.AddSingleton(factory.BusModsCoordinator);

        // Registered only through the IBusPriorities interface.
        var priorities = new M50BusPriorities();
        services.AddSingleton<IBusPriorities>(priorities);

        // Registered by type, so the container builds it on first request and fills its
        // constructor from the registrations above.
        services.AddSingleton<AvailablePortLauncher>();

        // Lambda registrations create each service with its parameterless constructor on first
        // request and reuse it afterwards. SettingsService and ObservingService further down are
        // registered by type, so the container resolves their constructor arguments.
        services.AddSingleton<DesignWindowService>(_ => new DesignWindowService());
        services.AddSingleton<InitialBaudRateService>(_ => new InitialBaudRateService());
        services.AddSingleton<AcknowledgeTimeService>(_ => new AcknowledgeTimeService());
        services.AddSingleton<CheckPeriodService>(_ => new CheckPeriodService());
        services.AddSingleton<QueryPeriodService>(_ => new QueryPeriodService());
        services.AddSingleton<RetryCountService>(_ => new RetryCountService());
        // ReSharper disable once StringLiteralTypo
        services.AddSingleton<IlssPortDefinitionService>(_ => new IlssPortDefinitionService());
        services.AddSingleton<IlssAddressDefinitionService>(_ => new IlssAddressDefinitionService());
        services.AddSingleton<PontoonStarterAddressService>(_ => new PontoonStarterAddressService());
        services.AddSingleton<EcamStarterAddressService>(_ => new EcamStarterAddressService());
        services.AddSingleton<ChartAddressService>(_ => new ChartAddressService());
        services.AddSingleton<EcamPlaneService>(_ => new EcamPlaneService());
        services.AddSingleton<RegisterService>(_ => new RegisterService());
        services.AddSingleton<SettingsService>();
        services.AddSingleton<ObservingService>();

        // The deployment and file services are registered by type, so their dependencies must be
        // among this list's registrations.
        services.AddSingleton<InterlinksInfosDeployment>();
        services.AddSingleton<InterlinksControllerDeployment>();
        services.AddSingleton<InterlinksCheckDeployment>();
        services.AddSingleton<ISpecializationCast, ConnectionSpecializationCast>();
        services.AddSingleton<SpecializationCellFileService>();
        services.AddSingleton<MeterFileService>();
        // There are two implementations of one interface. IEnumerable<IFilenameGenerator> yields
        // both, Csv then Xlsx, while resolving a single IFilenameGenerator returns Xlsx because it
        // was registered last.
        services.AddSingleton<IFilenameGenerator, CsvFilenameGenerator>();
        services.AddSingleton<IFilenameGenerator, XlsxFilenameGenerator>();
        services.AddSingleton<ZipFilenameGenerator>();
        services.AddSingleton<MassesFilesClearer>();
        services.AddSingleton<ConnectionSpecializationFileService>();
        // The main root deployment is reachable only through IRootDeployment, while
        // RootProfileDeployment is resolved by its concrete type.
        services.AddSingleton<IRootDeployment, RootMainDeployment>();
        services.AddSingleton<RootProfileDeployment>();
        services.AddSingleton<InterlinkDeployment>();
        // Each closed generic type, pairing a mass DTO with its message DTO, is a separate
        // singleton.
        services.AddSingleton<MassDeployment<DeerMassMainDto, DeerMessageDto>>();
        services.AddSingleton<MassDeployment<ScheduleMassMainDto, ScheduleMessageDto>>();
        services.AddSingleton<MassDeployment<ThreeKsMassMainDto, ThreeKMessageDto>>();

        services.AddSingleton<MassesSaveService>();

        // The non-generic and ApiResult error services are separate registrations, so each
        // resolves to its own instance.
        services.AddSingleton<IGlobalErrorService, GlobalErrorService>();
        services.AddSingleton<IGlobalErrorService<ApiResult>, GlobalErrorService<ApiResult>>();
        services.AddSingleton<ApiGlobalService>();

        services.AddSingleton<WindowProviderService>();

        // Registrations added after this point would not be seen by the provider.
        var serviceProvider = services.BuildServiceProvider();
        // These statics give the provider and the logger factory to code that does not receive
        // them by injection. They are set before the base call.
        CompiledBindings.M50 = serviceProvider;
        CompiledBindings.LoggerFactory = appLoggerFactory;
        // The assignment stores the new ActiveProcess in systemParams and passes the same instance
        // to ActiveProcessService.
        ActiveProcessService.Set(systemParams.ActiveProcess = new ActiveProcess(systemRuntime));

        // Only the classic desktop lifetime gets a shutdown mode and an exit hook, so the Android
        // single-view lifetime skips both.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) {
            // The app exits when its last window closes.
            desktop.ShutdownMode = ShutdownMode.OnLastWindowClose;
            // Closes and flushes Serilog's static Log logger on exit, so buffered events reach
            // their sinks.
            desktop.Exit += (_, _) => Log.CloseAndFlush();
        }

        // Local functions can be called before their declaration, which is why HaveWriteLog and
        // HaveToDebug are used earlier in the method. This one is true only for LocalAppData.
        bool HaveToDebug(SystemRuntime runtime) {
            return runtime == SystemRuntime.LocalAppData;
        }

        // This has the same condition as HaveToDebug but controls the file log and the file-backed
        // store.
        bool HaveWriteLog(SystemRuntime runtime) {
            return runtime == SystemRuntime.LocalAppData;
        }

        // The base call comes last, after the provider and all the statics are in place.
        base.OnFrameworkInitializationCompleted();
    }
}
