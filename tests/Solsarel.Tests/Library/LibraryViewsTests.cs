/*
 * Builds a dependency injection container wired like the desktop app and resolves one Library view
 * model per theory case. That view model is shown in a headless window through a ViewLocator, and
 * the test fails on any binding warning or error Avalonia logs. Every concrete view model and
 * every IViewFor view in the desktop assembly is registered, so the ViewLocator can build the view
 * for whatever content the window gets. A capturing log sink replaces Avalonia's during the run,
 * and the finally block puts the old sink back and disposes the container.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Core.Parsing;
using Solsarel.Data;
using Solsarel.Domain.Common;
using Solsarel.Domain.Exchange;
using Solsarel.Domain.Exchange.Csv;
using Solsarel.Domain.Exchange.Implementations;
using Solsarel.Domain.Exchange.Tolerance;
using Solsarel.Domain.MaterialProfiles;
using Solsarel.Gui.Avalonia.Files;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.Gui.Avalonia.Views.Converters;
using Solsarel.M50.Desktop;
using Solsarel.M50.Desktop.Bender;
using Solsarel.M50.Desktop.Configuration;
using Solsarel.M50.Desktop.Tech;
using Solsarel.M50.Desktop.ViewModels;
using Solsarel.M50.Desktop.ViewModels.Bender;
using Solsarel.M50.Desktop.ViewModels.Dialogs;
using Solsarel.Tests.Data;

namespace Solsarel.Tests.Library;

public class LibraryViewsTests
{
    /// <summary>
    /// A log sink that keeps only Binding-area messages at Warning or above, and any message it
    /// holds fails the test.
    /// </summary>
    sealed class BindingErrors : ILogSink
    {
        public List<string> Messages { get; } = [];
        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) => Messages.Add(messageTemplate);
        /// <summary>
        /// Every brace in the template is doubled, so string.Format prints the template literally
        /// instead of filling placeholders, and the values are appended after it: a template Error
        /// in {Path} with value X becomes Error in {Path} X.
        /// </summary>
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues) =>
            Messages.Add(string.Format(messageTemplate.Replace("{", "{{").Replace("}", "}}"), propertyValues) + " " + string.Join(" | ", propertyValues));
    }

    /// <summary>
    /// The Library workspace's tabs (App.Workspaces.cs CreateTechDataWorkspace) and a dialog: each view model comes from a
    /// container wired as App.DataAndUi.cs does it, and the ViewLocator gives it the view registered for it.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(typeof(DieSetManagementVm))]
    [InlineData(typeof(MaterialManagementVm))]
    [InlineData(typeof(MaterialProfileManagementVm))]
    [InlineData(typeof(DieSetStockParametersManagementVm))]
    [InlineData(typeof(DataExchangeVm))]
    // A dialog whose view has no compiled bindings, so only this run checks its names.
    [InlineData(typeof(DieSetEditDialogVm))]
    // Views that nothing in the program opens; StockSelectionDialogView's bindings are not compiled.
    [InlineData(typeof(DataBackupVm))]
    [InlineData(typeof(SerialConfigVm))]
    [InlineData(typeof(StockSelectionDialogVm))]
    public async Task Library_tab_shows_its_view_without_binding_errors(Type vmType)
    {
        using var db = new DataFixture();
        // The default material and material profile categories are seeded before any view model is
        // resolved.
        db.Repository<Category>().Insert(CategoryData.DefaultMaterialCategories.Concat(CategoryData.DefaultMaterialProfileCategories).Select(c => c.GetDeepCopy()));
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(db.Services.GetRequiredService<IDbDataProviderManager>());
        services.AddTransient(typeof(IRepository<>), typeof(EntityRepository<>));
        services.AddTransient<IDieSetService, DieSetService>();
        services.AddTransient<IMaterialProfileService, MaterialProfileService>();
        services.AddTransient<IMaterialService, MaterialService>();
        services.AddTransient<ICategoryService, CategoryService>();
        services.AddTransient<IFavoriteService, FavoriteService>();
        services.AddSingleton<INaturalKeyCanonicalizer, DefaultNaturalKeyCanonicalizer>();
        services.AddSingleton<MaterialTolerance>();
        services.AddSingleton<MaterialProfileTolerance>();
        services.AddSingleton<DieSetTolerance>();
        services.AddSingleton<IPhysicalEquivalenceComparer, DefaultPhysicalEquivalenceComparer>();
        services.AddSingleton<IEntityCsvContractService, EntityCsvContractService>();
        services.AddTransient<IEntityCsvPersistenceService, EntityCsvPersistenceService>();
        // One LinuxFileService rooted at the fixture's directory serves both the plain
        // IFileService and the one keyed system.
        var files = new LinuxFileService(NullLogger<LinuxFileService>.Instance) { RootPath = db.Directory };
        services.AddSingleton<IFileService>(files);
        services.AddKeyedSingleton<IFileService>("system", files);
        services.AddSingleton<IFileSystemPathProvider>(new M50FileSystemPathProvider { DefaultPathItem = new() { Path = db.Directory } });
        services.AddSingleton<IStringValueParser, CalculatorParser>();
        services.AddSingleton<IStringFormatter, PlainFormatter>();
        services.AddSingleton<IDialogService, OperatorDialogService>();
        services.AddSingleton<IProfileFactory>(new ProfileFactory([new RoundProfileParser(), new RectangularProfileParser(), new SquareProfileParser()]));
        // Parameters view models are registered for round and rectangular profiles only, though
        // the profile factory also parses square profiles.
        services.AddSingleton<IProfileParametersVmFactory>(sp =>
        {
            var factory = new ProfileParametersVmFactory(sp);
            factory.Register(typeof(RoundProfile), typeof(RoundProfileParametersVm));
            factory.Register(typeof(RectangularProfile), typeof(RectangularProfileParametersVm));
            return factory;
        });
        // The open-generic IFactory resolves to DiFactory for every T, so view models that take
        // factories get them from this container.
        services.AddSingleton(typeof(IFactory<>), typeof(DiFactory<>));
        var desktop = typeof(DieSetManagementVm).Assembly;
        // Each concrete ViewModelBase in the desktop assembly is transient, so every resolution
        // builds a fresh instance.
        foreach (var type in desktop.GetTypes().Where(t => !t.IsAbstract && typeof(ViewModelBase).IsAssignableFrom(t)))
            services.AddTransient(type);
        services.AddTransient<FileDialogVm>();
        var viewLocator = new ViewLocator();
        // The view factories capture provider before it exists; it is assigned once the container
        // is built below, and the factories run only later, when the window asks for a view.
        ServiceProvider? provider = null;
        foreach (var viewType in desktop.GetTypes().Where(t => t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IViewFor<>))))
        {
            services.AddTransient(viewType);
            // The view model type is the type argument of the view's IViewFor interface.
            var vm = viewType.GetInterfaces().First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IViewFor<>)).GenericTypeArguments[0];
            viewLocator.RegisterViewFactory(vm, () => provider!.GetService(viewType) as Control);
        }
        provider = services.BuildServiceProvider();

        // The keyed converters App.axaml declares and the Library views name.
        var resources = Application.Current!.Resources;
        resources["StringToIconDataConverter"] = new StringToIconDataConverter();
        resources["FavoriteToIconConverter"] = new FavoriteToIconConverter();
        resources["ImageKeyToPathConverter"] = new ImageKeyToPathConverter();

        var errors = new BindingErrors();
        var previousSink = Logger.Sink;
        Logger.Sink = errors;
        try
        {
            // Resolution happens after the sink is swapped in, so warnings raised while building
            // the view model are captured too, and the sink is restored even if resolution throws.
            var tab = (ViewModelBase)provider.GetRequiredService(vmType);
            var window = new Window { DataTemplates = { viewLocator }, Content = tab };
            window.Show();
            // Binding and activation come before the layout pass, so the view's bindings are
            // evaluated against an activated view model while the sink is listening.
            tab.BindView();
            await tab.OnActivatedAsync();
            window.UpdateLayout();

            // The window content is the view model itself, so the presenter's child is the view
            // the ViewLocator built, and that view must implement IViewFor for this case's view
            // model type.
            var view = Assert.IsAssignableFrom<Control>(((ContentPresenter)window.Presenter!).Child);
            Assert.Contains(view.GetType().GetInterfaces(), i => i.IsGenericType && i.GenericTypeArguments[0] == vmType);
            Assert.Empty(errors.Messages);
            window.Close();
        }
        finally
        {
            Logger.Sink = previousSink;
            provider.Dispose();
        }
    }
}
