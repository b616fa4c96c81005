using System.Diagnostics;
using System.Reflection;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Headless.XUnit;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Controls;
using Solsarel.Core.Configuration;
using Solsarel.Core.Dialog;
using Solsarel.Domain.Common;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.Core.Navigation;
using Solsarel.Gui.Avalonia.SingleWindowApplication;
using Solsarel.Industrial.Bus.Drivers;
using Solsarel.M50.Desktop;
using Solsarel.M50.Desktop.Configuration;
using Solsarel.M50.Desktop.Tech;
using Solsarel.M50.Desktop.ViewModels;
using Solsarel.M50.Desktop.Views.Dialogs;

namespace Solsarel.Tests.Start;

/// <summary>
/// The program's own start and shutdown, in process: App gets a desktop lifetime and Avalonia's two
/// calls (Initialize, OnFrameworkInitializationCompleted), and is shut down the way Power > Exit
/// Program does it (TryShutdown on the UI thread). Data lands beside the test binary, as it does
/// beside the program's; no serial device exists here, so App picks the simulated CS9010.
/// </summary>
public class AppStartTests
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);

    private sealed class Started(App app, ClassicDesktopStyleApplicationLifetime lifetime, Task exited)
    {
        public ClassicDesktopStyleApplicationLifetime Lifetime { get; } = lifetime;
        public Task Exited { get; } = exited;

        // App keeps its container to itself; the test reads it to reach the services the start set up.
        public SingleWindowApplicationMainWindowVm Shell =>
            (SingleWindowApplicationMainWindowVm)((AvaloniaSingleWindowDesktopMainWindowVm)Lifetime.MainWindow!.DataContext!).SingleWindowApplicationMainWindowVm;

        public IServiceProvider Services { get; } = (IServiceProvider)typeof(App)
            .GetField("_serviceProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(app)!;
    }

    private static string DataRoot => Path.Combine(AppContext.BaseDirectory, "data", "m50");

    private static Started Start()
    {
        var lifetime = new ClassicDesktopStyleApplicationLifetime { Args = [] };
        var app = new App { ApplicationLifetime = lifetime };
        // The start removes a binding validator from Avalonia's global list; put it back so the other
        // tests in this process (and the next start) find the list as Avalonia made it.
        var validators = BindingPlugins.DataValidators.ToList();
        app.Initialize();
        app.OnFrameworkInitializationCompleted();
        BindingPlugins.DataValidators.Clear();
        validators.ForEach(BindingPlugins.DataValidators.Add);

        // App's shutdown sequence ends by asking the lifetime to shut down once more, a request it
        // lets through. Added after App's handler, this one sees that request as the program exiting:
        // it records it and holds it back, because going on would shut down the headless dispatcher
        // every test here runs on.
        var exited = new TaskCompletionSource();
        lifetime.ShutdownRequested += (_, e) =>
        {
            if (e.Cancel)
                return;
            e.Cancel = true;
            exited.TrySetResult();
        };
        return new Started(app, lifetime, exited.Task);
    }

    private static async Task ExitAsync(Started started)
    {
        try
        {
            // The shutdown sequence cancels this first request and runs on its own.
            Assert.False(started.Lifetime.TryShutdown(0));
            Assert.Same(started.Exited, await Task.WhenAny(started.Exited, Task.Delay(Patience)));
        }
        finally
        {
            started.Lifetime.Dispose();
        }
    }

    private static async Task WaitUntil(Func<bool> condition, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed < Patience, $"Timed out waiting until {what}");
            await Task.Delay(20);
        }
    }

    // A part made in Part > Browse, its name typed in the entry dialog.
    private static async Task<Tube> MakePartAsync(Started started, string name)
    {
        await started.Services.GetRequiredService<IUrlNavigationService>().NavigateToUrl("part/tube-select");
        var browse = (TubeSelectVm)started.Services.GetRequiredService<WorkspaceService>().Workspaces.First(w => w.Id == "part")
            .NavigationService!.ActiveTarget.ViewModel!;
        var making = browse.NewFileCommand.ExecuteAsync(null);
        var shell = started.Shell;
        await WaitUntil(() => shell.ActiveDialogVm is SingleVirtualKeyboardEntryDialogVm, "the part's name is asked");
        ((SingleVirtualKeyboardEntryDialogVm)shell.ActiveDialogVm!).EntryText = name;
        ((SingleVirtualKeyboardEntryDialogVm)shell.ActiveDialogVm!).OkaySelectedCommand.Execute(null);
        await making;
        return started.Services.GetRequiredService<TubeController>().ActiveState.Tube!;
    }

    private static void FreshDataFolder()
    {
        // An earlier start in this process left pooled connections to its database file; a new file
        // under the same name must not be reached through them.
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(DataRoot))
            Directory.Delete(DataRoot, recursive: true);
    }

    [AvaloniaFact]
    public async Task Start_shows_the_main_grid_with_the_workspaces_and_brings_the_simulated_drive_to_Ready()
    {
        FreshDataFolder();
        var started = Start();
        try
        {
            var window = Assert.IsType<AvaloniaSingleWindowDesktopMainWindow>(started.Lifetime.MainWindow);
            var windowVm = Assert.IsType<AvaloniaSingleWindowDesktopMainWindowVm>(window.DataContext);
            Assert.Equal(Avalonia.Controls.WindowState.FullScreen, windowVm.WindowState);
            var shell = Assert.IsType<SingleWindowApplicationMainWindowVm>(windowVm.SingleWindowApplicationMainWindowVm);

            // The 16 main-grid slots in App.DataAndUi.cs's order: work, manage, seven dormant, system.
            Assert.Equal(
                ["single", "part", "library", "calculator", "clock", "", "", "", "", "", "", "", "settings", "diagnostics", "elabels", "shutdown"],
                started.Services.GetRequiredService<WorkspaceService>().Workspaces.Select(w => w.Id));

            var drive = started.Services.GetRequiredService<Cs9010Service>();
            await WaitUntil(() => drive.ConnectionState == Cs9010ConnectionState.Ready, "the simulated CS9010 is Ready");
            // The loading view of the start's update check has made way for the main grid again.
            await WaitUntil(() => shell.ActiveContentVm is MainGridVm, "the main grid is shown");
        }
        finally
        {
            await ExitAsync(started);
        }
    }

    [AvaloniaFact]
    public async Task Second_start_reads_back_the_settings_and_goes_to_the_url_and_part_the_first_ones_shutdown_saved()
    {
        FreshDataFolder();
        string? partPath;
        var first = Start();
        try
        {
            var drive = first.Services.GetRequiredService<Cs9010Service>();
            await WaitUntil(() => drive.ConnectionState == Cs9010ConnectionState.Ready, "the first start is done");
            // A setting changed in memory only: the shutdown's save is what writes it.
            first.Services.GetRequiredService<ApplicationSettings>().Get<UserConfig>().LengthDecimalPlaces = 1;
            // A part made in Part > Browse, then its Bends page.
            partPath = (await MakePartAsync(first, "Bracket")).FileInfo!.FullName;
            await first.Services.GetRequiredService<IUrlNavigationService>().NavigateToUrl("part/tube-bends");
        }
        finally
        {
            await ExitAsync(first);
        }

        var second = Start();
        try
        {
            var user = second.Services.GetRequiredService<ApplicationSettings>().Get<UserConfig>();
            Assert.Equal(1, user.LengthDecimalPlaces);
            Assert.Equal("part/tube-bends", user.LastNavigatedTargetUrl);
            var navigation = second.Services.GetRequiredService<IUrlNavigationService>();
            await WaitUntil(() => navigation.GetCurrentUrl() == "part/tube-bends", "the second start is on the saved url");
            Assert.Equal(partPath, second.Services.GetRequiredService<TubeController>().ActiveState.Tube?.FileInfo?.FullName);
        }
        finally
        {
            await ExitAsync(second);
        }
    }

    [AvaloniaFact]
    public async Task Exit_ends_the_program_also_when_the_open_part_cannot_be_saved()
    {
        FreshDataFolder();
        var started = Start();
        var drive = started.Services.GetRequiredService<Cs9010Service>();
        await WaitUntil(() => drive.ConnectionState == Cs9010ConnectionState.Ready, "the start is done");
        var tube = await MakePartAsync(started, "Bracket");
        tube.Description = "changed";
        // A folder now stands where the part's file was, so the shutdown's save of the part throws.
        File.Delete(tube.FileInfo!.FullName);
        Directory.CreateDirectory(tube.FileInfo.FullName);

        await ExitAsync(started);
    }

    [AvaloniaFact]
    public async Task Material_chosen_in_the_selection_dialog_goes_to_the_part()
    {
        FreshDataFolder();
        var started = Start();
        try
        {
            var services = started.Services;
            var shell = started.Shell;
            await WaitUntil(() => shell.ActiveContentVm is MainGridVm, "the start is done");
            var materials = services.GetRequiredService<IMaterialService>();
            var material = new Material { Name = "6061-T6", Notes = "" };
            await materials.InsertMaterialAsync(material);
            await materials.SetMaterialCategoryAsync(material, (await services.GetRequiredService<ICategoryService>().GetCategoryByPathAsync("Material/Aluminum"))!);

            // Single Bend's Material field, with the dialog shown in the main window.
            await services.GetRequiredService<IUrlNavigationService>().NavigateToUrl("single");
            var singleBend = (SingleBendVm)services.GetRequiredService<WorkspaceService>().Workspaces.First(w => w.Id == "single")
                .NavigationService!.ActiveTarget.ViewModel!;
            var choosing = singleBend.SelectMaterialCommand.ExecuteAsync(null);
            var dialog = Assert.IsType<SelectionDialogVm<MaterialNode, MaterialSelectionFilterVm>>(shell.ActiveDialogVm);
            Assert.IsType<SelectionDialogView>(services.GetRequiredService<ViewLocator>().Build(dialog));
            var list = dialog.TypedSelectionVm.MaterialGridSource;
            await WaitUntil(() => list.Items.Any(), "the dialog lists the material");
            list.RowSelection!.SelectedIndex = new IndexPath(0);
            dialog.OkaySelectedCommand.Execute(null);
            await choosing;

            Assert.Equal(material.Guid, services.GetRequiredService<TubeController>().ActiveState.Material?.Guid);
        }
        finally
        {
            await ExitAsync(started);
        }
    }
}
