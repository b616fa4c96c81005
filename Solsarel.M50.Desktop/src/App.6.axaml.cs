/*
 * Loads the application's XAML, picks the root view for the platform lifetime, and builds, in
 * code, control themes for a ToggleButton used as an Expander header.
 * BuildSimpleExpanderToggleButtonTheme makes the base theme, whose template lays out a fixed
 * triangle icon beside a content presenter and outlines the button on hover. The four direction
 * builders all go through BuildRotatedExpanderToggleButtonTheme, which inherits the base theme by
 * looking it up under the resource key "SimpleExpanderToggleButtonTheme" and only adds a rotation
 * of the icon. Those builders therefore depend on the base theme already being reachable under
 * that key from this application.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using AvaloniaStyles;
using Solsarel.Core;
using Solsarel.Core.Commands;
using Solsarel.Core.Diagnostics;
using Solsarel.Core.Errors;
using Solsarel.Core.Logging;
using Solsarel.Data.Di;
using Solsarel.Data.Firmware;
using Solsarel.Data.Firmware.Implementations;
using Solsarel.Data.Firmware.Services;
using Solsarel.Data.Industrial.Bus.Ports;
using Solsarel.Data.Migrations;
using Solsarel.Domain.Services;
using Solsarel.Gui.Avalonia;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Processors.SQLite;
using Solsarel.Core.Errors.Handlers;
using Solsarel.Core.Errors.Handlers.Devices;
using Solsarel.Core.Events;
using Solsarel.Core.Events.Handlers;
using Solsarel.Core.Jobs;
using Solsarel.Data;
using Solsarel.Data.Configuration;
using Solsarel.Data.Configuration.Databases;
using Solsarel.Data.Configuration.Databases.Events;
using Solsarel.Data.Configuration.Enums;
using Solsarel.Data.Configuration.Events;
using Solsarel.Data.Configuration.Events.Configurations;
using Solsarel.Data.Configuration.Events.Handlers;
using Solsarel.Data.Configuration.Events.ProductionSwitches;
using Solsarel.Data.Configuration.Events.ProductionSwitches.RequestProdOperatorData;
using Solsarel.Data.Configuration.Places;
using Solsarel.Data.Configuration.PostProcessing;
using Solsarel.Data.Configuration.ProductionPart;
using Solsarel.Data.Configuration.Settings;
using Solsarel.Data.Connection;
using Solsarel.Data.Converters;
using Solsarel.Data.Databases;
using Solsarel.Data.Databases.Abstract;
using Solsarel.Data.Databases.Paths;
using Solsarel.Data.Databases.Postgres;
using Solsarel.Data.Databases.Settings;
using Solsarel.Data.Databases.Sqlite;
using Solsarel.Data.Databases.Sqlite.RetryPolicies;
using Solsarel.Data.Drivers;
using Solsarel.Data.Drivers.Modbus;
using Solsarel.Data.Drivers.S50x;
using Solsarel.Data.Drivers.S50x.Services;
using Solsarel.Data.Drivers.S50x.ValueConverters;
using Solsarel.Data.Events;
using Solsarel.Data.Events.Abstract;
using Solsarel.Data.Events.Handlers;
using Solsarel.Data.Events.Handlers.LineOperators;
using Solsarel.Data.Events.PostProcessing;
using Solsarel.Data.Events.Services;
using Solsarel.Data.Events.Services.Abstract;
using Solsarel.Data.Firmware.Services.Implementations;
using Solsarel.Data.HostApp;
using Solsarel.Data.HostApp.Biz;
using Solsarel.Data.HostApp.Components;
using Solsarel.Data.Industrial.Bus;
using Solsarel.Data.Industrial.Bus.DataRegisters.Managers;
using Solsarel.Data.Industrial.Bus.DataRegisters.Registers;
using Solsarel.Data.Industrial.Bus.DataRegisters.RegisterValidator;
using Solsarel.Data.Industrial.Bus.Slave;
using Solsarel.Data.Industrial.Protocols;
using Solsarel.Data.Industrial.Protocols.Modbus;
using Solsarel.Data.Industrial.Protocols.Modbus.ErrorCorrector;
using Solsarel.Data.Industrial.Protocols.Modbus.ErrorCorrector.Implementation;
using Solsarel.Data.Industrial.Protocols.Modbus.ErrorCorrector.Implementation.CRC;
using Solsarel.Data.Industrial.Protocols.Modbus.ErrorCorrector.StreamWatcher.WatcherPolicies;
using Solsarel.Data.Industrial.Protocols.Modbus.Register;
using Solsarel.Data.Industrial.Protocols.Modbus.Wrappers.PortHelper;
using Solsarel.Data.Industrial.Protocols.Modbus.Wrappers.Protocol;
using Solsarel.Data.Jobs;
using Solsarel.Data.Jobs.BarcodeScanner;
using Solsarel.Data.Jobs.BarcodeScanner.Managers;
using Solsarel.Data.Jobs.BarcodeScanner.Managers.ScannerCommands;
using Solsarel.Data.Jobs.InspectionMachines;
using Solsarel.Data.Jobs.InspectionMachines.Managers;
using Solsarel.Data.Jobs.OperationPanel;
using Solsarel.Data.Jobs.OperationPanel.Abstract;
using Solsarel.Data.Jobs.OperationPanel.Item;
using Solsarel.Data.Jobs.OperationPanel.Logic.Panels;
using Solsarel.Data.Jobs.OperationPanel.Logic.Panels.Base;
using Solsarel.Data.Jobs.OperationPanel.Logic.Panels.ErrorControl;
using Solsarel.Data.Jobs.OperationPanel.Logic.Panels.Managers;
using Solsarel.Data.Jobs.OperationPanel.Logic.Panels.Managers.BaseButtons;
using Solsarel.Data.Jobs.OperationPanel.Logic.Panels.Managers.BaseButtons.Rules;
using Solsarel.Data.Jobs.OperationPanel.Logic.Panels.Managers.BaseButtons.TakeSlaveData;
using Solsarel.Data.Jobs.OperationPanel.Logic.Panels.Managers.BaseButtons.TakeSlaveData.Rules;
using Solsarel.Data.Jobs.OperationPanel.Logic.Panels.Managers.BaseDateTimeManager;
using Solsarel.Data.Jobs.OperationPanel.Logic.Panels.Managers.BaseDateTimeManager.Rule;
using Solsarel.Data.Jobs.OperationPanel.Logic.Panels.Managers.Controls;
using Solsarel.Data.Jobs.OperationPanel.Logic.Panels.Managers.ErrorControl;
using Solsarel.Data.Jobs.OperationPanel.Logic.Panels.Managers.ErrorControl.Rules;
using Solsarel.Data.Jobs.OperationPanel.Logic.Panels.Managers.LineStateManagement;
using Solsarel.Data.Jobs.OperationPanel.Logic.Panels.Managers.LineStateManagement.Rules;
using Solsarel.Data.Jobs.OperationPanel.Logic.Panels.Managers.Managers;
using Solsarel.Data.Jobs.OperationPanel.Logic.Panels.Managers.Registers;
using Solsarel.Data.Jobs.OperationPanel.Logic.Panels.Managers.Registers.Interface;
using Solsarel.Data.Jobs.OperationPanel.Logic.Panels.Managers.ScanList;
using Solsarel.Data.Jobs.OperationPanel.Logic.Panels.Managers.ScanList.Rules;
using Solsarel.Data.Jobs.OperationPanel.Logic.Panels.Managers.Timer;
using Solsarel.Data.Jobs.SulySystem;
using Solsarel.Data.Jobs.SulySystem.Commands;
using Solsarel.Data.Jobs.SulySystem.Managers;
using Solsarel.Data.Jobs.SulySystem.Managers.StateTransitions;
using Solsarel.Data.Jobs.SulySystem.Managers.StateTransitions.Rules;
using Solsarel.Data.Jobs.SulySystem.Models;
using Solsarel.Data.Logging;
using Solsarel.Data.Networking.Http;
using Solsarel.Data.Networking.Http.Cameras;
using Solsarel.Data.Networking.Http.Pc;
using Solsarel.Data.Networking.Http.Pc.Responses;
using Solsarel.Data.Settings.Application;
using Solsarel.Data.Settings.InspectionMachines;
using Solsarel.Data.Settings.Outers;
using Solsarel.Data.Settings.PostProcessing;
using Solsarel.Data.Settings.Production;
using Solsarel.Data.Settings.Projects;
using Solsarel.Data.Settings.ProtocolComposition;
using Solsarel.Data.Settings.ScannerProd;
using Solsarel.Data.Settings.Service;
using Solsarel.Data.Settings.Stackers;
using Solsarel.Data.Settings.Terminal;
using Solsarel.Data.Terminal;
using Solsarel.Data.Terminal.IO;
using Solsarel.Data.Terminal.Ports;
using Solsarel.Data.Terminal.Zebra;
using Solsarel.Data.Work;
using Solsarel.Data.Work.Components;
using Solsarel.Data.Work.Components.MixedLines;
using Solsarel.Data.Work.Components.UniversalSwitch;
using Solsarel.Domain;
using Solsarel.Domain.Crc;
using Solsarel.Domain.Db;
using Solsarel.Domain.Events;
using Solsarel.Domain.Events.Handlers;
using Solsarel.Domain.FileSharing;
using Solsarel.Domain.Jobs;
using Solsarel.Domain.Jobs.BarcodeScanner.Managers;
using Solsarel.Domain.Jobs.InspectionMachines;
using Solsarel.Domain.Jobs.OperationPanel;
using Solsarel.Domain.Jobs.OperationPanel.Item;
using Solsarel.Domain.Jobs.OperationPanel.Logic.Panels.ErrorControl;
using Solsarel.Domain.Jobs.OperationPanel.Logic.Panels.Managers.BaseButtons;
using Solsarel.Domain.Jobs.OperationPanel.Logic.Panels.Managers.BaseButtons.Rules;
using Solsarel.Domain.Jobs.OperationPanel.Logic.Panels.Managers.BaseDateTimeManager.Rule;
using Solsarel.Domain.Jobs.OperationPanel.Logic.Panels.Managers.ErrorControl;
using Solsarel.Domain.Jobs.OperationPanel.Logic.Panels.Managers.ErrorControl.Rules;
using Solsarel.Domain.Jobs.OperationPanel.Logic.Panels.Managers.LineStateManagement.Rules;
using Solsarel.Domain.Jobs.OperationPanel.Logic.Panels.Managers.Managers;
using Solsarel.Domain.Jobs.OperationPanel.Logic.Panels.Managers.Registers.Interface;
using Solsarel.Domain.Jobs.OperationPanel.Logic.Panels.Managers.ScanList.Rules;
using Solsarel.Domain.Jobs.OperationPanel.Logic.Panels.Managers.Timer;
using Solsarel.Domain.Jobs.SulySystem.Commands;
using Solsarel.Domain.Jobs.SulySystem.Managers;
using Solsarel.Domain.Jobs.SulySystem.Managers.StateTransitions.Rules;
using Solsarel.Domain.Jobs.SulySystem.Models;
using Solsarel.Domain.Section;
using Solsarel.Domain.Settings.Application;
using Solsarel.Domain.Settings.InspectionMachines;
using Solsarel.Domain.Settings.Outers;
using Solsarel.Domain.Settings.PostProcessing;
using Solsarel.Domain.Settings.Production;
using Solsarel.Domain.Settings.Projects;
using Solsarel.Domain.Settings.ProtocolComposition;
using Solsarel.Domain.Settings.ScannerProd;
using Solsarel.Domain.Settings.Service;
using Solsarel.Domain.Settings.Stackers;
using Solsarel.Domain.Settings.Terminal;
using Solsarel.Domain.Terminal;
using Solsarel.Domain.Terminal.IO;
using Solsarel.Domain.Terminal.Ports;
using Solsarel.Domain.Terminal.Zebra;
using Solsarel.M50.Desktop.Helpers;
using Solsarel.M50.Desktop.Mappers.Codes;
using Solsarel.M50.Desktop.Services;
using Solsarel.M50.Desktop.Views;
using Solsarel.M50.Desktop.Views.Controls.Abstract;
using Solsarel.M50.Desktop.Views.Dialogs;
using Solsarel.M50.Desktop.Views.Election;
using Solsarel.M50.Desktop.Views.Gun;
using Solsarel.M50.Desktop.Views.M50;
using Solsarel.M50.Desktop.Views.Production.Interface;
using Solsarel.M50.Desktop.Views.Production.Interface.Controls;
using Solsarel.M50.Desktop.Views.Readers;
using Solsarel.M50.Desktop.Views.Selectors;
using Solsarel.M50.Desktop.Views.Settings;
using Solsarel.M50.Desktop.Views.Settings.Production;
using Solsarel.M50.Desktop.Views.Settings.Production.Controls;
using Solsarel.M50.Desktop.Views.Settings.Projects;
using Solsarel.M50.Desktop.Views.Settings.ProtocolComposition;
using Solsarel.M50.Desktop.Views.Settings.Stackers;
using Solsarel.M50.Desktop.Windows;
using Solsarel.Domain.Helper.Outers.Barcode.Utils;

namespace Solsarel.M50.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Avalonia calls this before the framework finishes starting, so anything declared in the
    /// paired .axaml is in place before OnFrameworkInitializationCompleted runs.
    /// </summary>
    public override void Initialize() 
    {
        // Populates this App instance with the styles and resources from its markup. Resource
        // lookups such as the one in BuildRotatedExpanderToggleButtonTheme can only find keys that
        // have been added by then.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Runs once the platform lifetime exists and decides which root the user first sees.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {

        // A single-view lifetime gets a main view and a classic desktop lifetime gets a window
        // holding the same view here. Under any other lifetime this method sets no view.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // MainWindow here is used as a view, not a window. It becomes the Content of a plain
            // Window, so the desktop and single-view paths show the same control.
            desktop.MainWindow = new Window { Content = new MainWindow() };
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime singleViewPlatform)
        {
            singleViewPlatform.MainView = new MainWindow();
        }

        // The base implementation runs only after the root has been assigned, whichever branch was
        // taken.
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Static and free of resource lookups, so it can run before the application's resources exist.
    /// The hover brush is a dynamic resource, which means it is resolved when the style is applied
    /// and follows later changes to that key.
    /// </summary>
    private static ControlTheme BuildSimpleExpanderToggleButtonTheme()
    {
        var theme = new ControlTheme(typeof(ToggleButton));
        theme.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        // A transparent brush rather than none keeps the whole button area hit-testable. The
        // template binds its outer Border's background to this property.
        theme.Add(new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent));
        theme.Add(new Setter(TemplatedControl.TemplateProperty,
            new FuncControlTemplate<ToggleButton>(BuildSimpleExpanderToggleButtonTemplate)));

        // Matches the ToggleButton itself while the pointer is over it, then every Border inside
        // its template. Both the outer border and the icon's border match, but only the outer one
        // has a thickness of 1, so the outline shows only there.
        var pointerOverStyle = new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>());
        pointerOverStyle.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("ThemeBorderLowBrush")));
        theme.Add(pointerOverStyle);

        return theme;
    }

    /// <summary>
    /// Called once for each ToggleButton that uses the theme. It builds a fresh tree and registers
    /// named parts in the scope it is given.
    /// </summary>
    private static Control BuildSimpleExpanderToggleButtonTemplate(ToggleButton toggleButton, INameScope scope)
    {
        // No BorderBrush is set here, so the 1-pixel edge stays invisible until the pointer-over
        // style supplies a brush. This is how the hover outline appears without shifting the
        // layout.
        var border = new Border
        {
            BorderThickness = new Thickness(1)
        };
        // A TemplateBinding, so the theme's transparent default, or a background set directly on
        // the button, flows into this border.
        border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));

        // The first column is sized to its content, which is the 50-pixel icon box. The second
        // column takes whatever width remains for the header content.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };

        // A fixed 50 by 50 box keeps the icon's slot the same size whatever it is rotated to. The
        // PathIcon inside is the element the rotated themes target.
        var iconBorder = new Border
        {
            Width = 50,
            Height = 50,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new PathIcon
            {
                Data = (Geometry)Icons.TriangleIconStreamData
            }
        };
        Grid.SetColumn(iconBorder, 0);
        grid.Children.Add(iconBorder);

        // The presenter gets the conventional part name and is registered in the template's name
        // scope, so it can be found by that name.
        var contentPresenter = new ContentPresenter
        {
            Name = "PART_ContentPresenter",
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent
        };
        contentPresenter.RegisterInNameScope(scope);
        Grid.SetColumn(contentPresenter, 1);
        // Padding and both content alignments come from the button through template bindings.
        // Because the theme sets HorizontalContentAlignment to Stretch, header content fills
        // column 1 unless the button overrides it.
        contentPresenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        contentPresenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty,
            new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        contentPresenter.Bind(ContentPresenter.VerticalContentAlignmentProperty,
            new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
        // The displayed content is whatever is in the ToggleButton's Content.
        contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        // The template for that content is not taken from the button. It comes from the
        // HeaderTemplate of the nearest Expander above it in the tree. If there is no Expander
        // ancestor, the binding has no source and the presenter gets no template from it.
        contentPresenter.Bind(ContentPresenter.ContentTemplateProperty,
            new Binding(nameof(Expander.HeaderTemplate))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Expander)
                }
            });
        // Added after the icon, which puts it in column 1 as set above.
        grid.Children.Add(contentPresenter);

        border.Child = grid;
        // The outer border is the root of the template, which is why the pointer-over style's
        // border brush lands on it.
        return border;
    }

    /// <summary>
    /// Each direction is the base theme with only the icon turned. Up keeps the geometry as drawn
    /// (0 degrees), Down flips it (180 degrees), Left turns it -90 degrees and Right +90 degrees.
    /// These are instance methods because the shared builder looks up resources through this App.
    /// </summary>
    private ControlTheme BuildExpanderToggleButtonUpTheme() => BuildRotatedExpanderToggleButtonTheme(0);

    private ControlTheme BuildExpanderToggleButtonDownTheme() => BuildRotatedExpanderToggleButtonTheme(180);

    private ControlTheme BuildExpanderToggleButtonLeftTheme() => BuildRotatedExpanderToggleButtonTheme(-90);

    private ControlTheme BuildExpanderToggleButtonRightTheme() => BuildRotatedExpanderToggleButtonTheme(90);

    /// <summary>
    /// Builds a derived theme rather than copying setters, so later changes to the base theme's
    /// template or hover style carry over to every direction.
    /// </summary>
    private ControlTheme BuildRotatedExpanderToggleButtonTheme(double angle)
    {
        // BasedOn brings in all of the base theme's setters and its template. If FindResource
        // returns an object that is not a ControlTheme, this cast throws when the method runs.
        var theme = new ControlTheme(typeof(ToggleButton))
        {
            BasedOn = (ControlTheme)this.FindResource("SimpleExpanderToggleButtonTheme")
        };

        // Targets only the PathIcon inside the template. The outer Border and the content
        // presenter are left unrotated, so only the triangle turns while the header text keeps its
        // orientation.
        var iconStyle = new Style(x => x.Nesting().Template().OfType<PathIcon>());
        // A RenderTransform rotates after layout, so the 50 by 50 slot and the grid columns are
        // unchanged. With the default transform origin at the centre, the icon spins in place. For
        // example, 90 degrees turns the triangle a quarter turn clockwise within the same box.
        iconStyle.Add(new Setter(Visual.RenderTransformProperty, new RotateTransform(angle)));
        theme.Add(iconStyle);

        return theme;
    }
}
