/*
 * Round-trips die sets through CSV. Sample die sets are inserted and exported to a file, one
 * description is edited in that file, and the file is imported back through the review and confirm
 * dialogs. The OperatorDialogService answers every dialog, and its Fill points the file dialog at
 * the fixture's directory with a fixed name, so export and import use the same path. The CSV
 * service and the exchange view model work on real repositories over the fixture's database.
 */
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.Logging.Abstractions;
using Solsarel.Core.Files;
using Solsarel.Domain.Bender;
using Solsarel.Domain.Common;
using Solsarel.Domain.Exchange.Csv;
using Solsarel.Domain.Exchange.Implementations;
using Solsarel.Domain.Exchange.Tolerance;
using Solsarel.Gui.Avalonia.Files;
using Solsarel.M50.Desktop.ViewModels;
using Solsarel.M50.Desktop.ViewModels.Dialogs;
using Solsarel.Tests.Data;

namespace Solsarel.Tests.Library;

// An import holds the SQLite provider's one write lock for the process, so imports do not run side by side.
[Collection("Imports")]
public class DataExchangeTests
{
    /// <summary>
    /// Serves the fixture's directory for any directory key and passes paths through unchanged;
    /// every other member throws, so a flow that reaches for them fails the test.
    /// </summary>
    sealed class ProgramsPathProvider(string directory) : IFileSystemPathProvider
    {
        public void RegisterFilePath(string key, string path) => throw new NotSupportedException();
        public void RegisterDirectory(string key, string path, bool createIfMissing) => throw new NotSupportedException();
        public string GetTokenizedPath(string path) => path;
        public string GetDeTokenizedPath(string path) => path;
        public FileSystemPathProviderItem GetPathForFile(string key) => throw new NotSupportedException();
        public FileSystemPathProviderDirectoryItem GetDirectory(string key) => new() { Path = directory };
        public IList<FileSystemPathProviderItem> GetAllFilePaths() => throw new NotSupportedException();
        public IList<FileSystemPathProviderDirectoryItem> GetAllDirectories() => throw new NotSupportedException();
    }

    [AvaloniaFact]
    public async Task Die_sets_exported_then_an_edited_file_imported_through_review_and_confirm()
    {
        using var db = new DataFixture();
        db.Repository<DieSet>().Insert(DieSetData.SampleData.Select(d => d.GetDeepCopy()));
        var files = new LinuxFileService(NullLogger<LinuxFileService>.Instance);
        var csvService = new EntityCsvPersistenceService(
            db.Repository<Material>(), db.Repository<MaterialProfileEntity>(), db.Repository<DieSet>(), db.Repository<Category>(),
            db.Repository<MaterialCategory>(), db.Repository<MaterialProfileCategory>(),
            new EntityCsvContractService(), new DefaultNaturalKeyCanonicalizer(),
            new DefaultPhysicalEquivalenceComparer(new MaterialTolerance(), new MaterialProfileTolerance(), new DieSetTolerance()),
            db.Services.GetService(typeof(Solsarel.Data.IDbDataProviderManager)) as Solsarel.Data.IDbDataProviderManager, files);
        var dialogs = new OperatorDialogService();
        // The directory dialog and restore dialog factories throw if they are asked for an
        // instance, so the export and import here must complete without either dialog.
        var exchange = new DataExchangeVm(dialogs, files, new ProgramsPathProvider(db.Directory),
            new Factory<FileDialogVm>(() => new FileDialogVm(files, dialogs)),
            new Factory<DirectoryDialogVm>(() => throw new NotSupportedException()),
            new Factory<ImportReviewVm>(() => new ImportReviewVm()),
            new Factory<ImportConfirmVm>(() => new ImportConfirmVm()),
            new Factory<ImportRestoreVm>(() => throw new NotSupportedException()),
            csvService, new EntityCsvContractService())
        {
            SelectedDataType = "Die Sets"
        };
        var reviewed = false;
        // Fill runs for each dialog the service shows, during both the export and the import.
        dialogs.Fill = vm =>
        {
            if (vm is FileDialogVm file)
            {
                // Pointing the file dialog at the fixture's directory and naming the file dies.csv
                // makes the export write, and the import read, the path built below.
                file.FileFilterVm.DirectoryFilterVm.SelectedDirectory =
                    new FileBrowserNode(db.Directory, "programs", FileRepositoryNodeType.Directory, "programs", DateTime.Now);
                file.NameVm.Value = "dies.csv";
            }
            // The |= keeps the flag set once a review dialog has appeared, whatever dialogs come
            // after it.
            reviewed |= vm is ImportReviewVm;
            return Task.CompletedTask;
        };

        await exchange.ExportCsvCommand.ExecuteAsync(null);
        var path = Path.Combine(db.Directory, "dies.csv");
        // The exported text is read back and rewritten with Test Die 2 renamed to Renamed Die, so
        // the import sees one changed die set.
        await File.WriteAllTextAsync(path, (await File.ReadAllTextAsync(path)).Replace("Test Die 2", "Renamed Die"));
        await exchange.ImportCsvCommand.ExecuteAsync(null);

        Assert.True(reviewed);
        Assert.Contains(db.Repository<DieSet>().GetAll(), d => d.Description == "Renamed Die");
        // The old description is gone rather than kept beside the new one.
        Assert.DoesNotContain(db.Repository<DieSet>().GetAll(), d => d.Description == "Test Die 2");
    }
}
