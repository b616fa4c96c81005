using System.Text;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Gui.Avalonia.Files;
using Solsarel.M50.Desktop.ViewModels.Dialogs;
using Solsarel.Domain.Exchange;
using Solsarel.Domain.Exchange.Csv;

namespace Solsarel.M50.Desktop.ViewModels;

/// <summary>
/// VM for Manage Data -> Data Exchange: CSV export and import for the static data types
/// (Die Sets, Materials, Profiles).
/// </summary>
/// <param name="dialogService">Dialog service.</param>
/// <param name="fileService">File service.</param>
/// <param name="pathProvider">System path provider.</param>
/// <param name="fileDialogVmFactory">File dialog VM factory.</param>
/// <param name="directoryDialogVmFactory">Directory dialog VM factory.</param>
/// <param name="importReviewVmFactory">The review dialog's VM factory.</param>
/// <param name="importConfirmVmFactory">The confirmation dialog's VM factory.</param>
/// <param name="importRestoreVmFactory">The restore dialog's VM factory.</param>
/// <param name="csvPersistenceService">The CSV import/export service.</param>
/// <param name="csvContractService">Used to detect the entity kind of an import file.</param>
public partial class DataExchangeVm(
    IDialogService dialogService,
    IFileService fileService,
    IFileSystemPathProvider pathProvider,
    IFactory<FileDialogVm> fileDialogVmFactory,
    IFactory<DirectoryDialogVm> directoryDialogVmFactory,
    IFactory<ImportReviewVm> importReviewVmFactory,
    IFactory<ImportConfirmVm> importConfirmVmFactory,
    IFactory<ImportRestoreVm> importRestoreVmFactory,
    IEntityCsvPersistenceService csvPersistenceService,
    IEntityCsvContractService csvContractService)
    : ViewModelBase
{
    #region Dependencies

    private readonly IDialogService _dialogService = dialogService;
    private readonly IFileService _fileService = fileService;
    private readonly IFileSystemPathProvider _pathProvider = pathProvider;
    private readonly IFactory<FileDialogVm> _fileDialogVmFactory = fileDialogVmFactory;
    private readonly IFactory<DirectoryDialogVm> _directoryDialogVmFactory = directoryDialogVmFactory;
    private readonly IFactory<ImportReviewVm> _importReviewVmFactory = importReviewVmFactory;
    private readonly IFactory<ImportConfirmVm> _importConfirmVmFactory = importConfirmVmFactory;
    private readonly IFactory<ImportRestoreVm> _importRestoreVmFactory = importRestoreVmFactory;
    private readonly IEntityCsvPersistenceService _csvPersistenceService = csvPersistenceService;
    private readonly IEntityCsvContractService _csvContractService = csvContractService;

    #endregion Dependencies

    #region Properties

    /// <summary>
    /// The three data types the view binds without exposing core Domain.Exchange objects.
    /// </summary>
    public string[] AvailableDataTypes { get; } =
    [
        KindLabel(EntityKind.DieSet),
        KindLabel(EntityKind.Material),
        KindLabel(EntityKind.MaterialProfile)
    ];

    /// <summary>
    /// The data type the Export CSV button acts on. Starts at the first available data type.
    /// A plain string keeps the view free of core Domain.Exchange objects.
    /// </summary>
    [ObservableProperty] private string _selectedDataType = KindLabel(EntityKind.DieSet);

    #endregion Properties

    #region Lifecycle

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
    }

    #endregion Lifecycle

    #region Commands

    /// <summary>
    /// Export the selected data type as CSV: with a save dialog, writing as UTF-8.
    /// No content filtering here; the Domain decides which rows to serialize.
    /// </summary>
    /// <returns>The task to await.</returns>
    [RelayCommand]
    private async Task ExportCsv()
    {
        // An unrecognised label falls back to Material, so an export always has a kind.
        var kind = GetSelectedKind();
        FileDialogVm fileDialog = _fileDialogVmFactory.Create();

        fileDialog.Title = "Export " + SelectedDataType + " CSV";
        fileDialog.ExtensionFilters = new[] { ".csv" };
        fileDialog.LocalProgramsRootDirectoryPath = _pathProvider.GetDeTokenizedPath(
            _pathProvider.GetDirectory("programs").Path);
        // Lower-cased kind name plus a 24-hour UTC stamp, e.g. EntityKind.DieSet gives
        // "dieset_yyyyMMdd_HHmmss".
        fileDialog.NameVm.Value = $"{kind.ToString().ToLowerInvariant()}_{DateTime.UtcNow:yyyyMMdd_HHmmss}";

        await _dialogService.ShowDialogAsync(fileDialog);
        if (fileDialog.Result == MessageBoxDialogResult.Cancel)
        {
            return;
        }
        string? path = fileDialog.SelectedPath;
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        // Case-insensitive, so "data.CSV" is kept as is rather than becoming "data.CSV.csv".
        if (!path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
        {
            path += ".csv";
        }

        try
        {
            // The CSV is built fully before anything is written, so a failed export leaves no
            // partial file behind.
            string csv = await _csvPersistenceService.ExportCsvAsync(kind);
            await _fileService.WriteAllTextAsync(path, csv, Encoding.UTF8);
            await _dialogService.ShowMessage(
                "Export Successful",
                $"Saved to {_fileService.GetFileInfo(path).Name}", "Okay", "Cancel");
        }
        catch (Exception ex)
        {
            await _dialogService.ShowMessage(
                "Export Failed",
                _fileService.Problem(ex), "Okay", "Cancel");
        }
    }

    /// <summary>
    /// <para>
    /// Import a csv.
    /// </para><para>
    /// Lets the user pick the file, reads it, plans the import, presents the 
    /// <see cref="ImportReviewVm"/>; on Cancel nothing is imported,
    /// then goes to the confirmation <see cref="ImportConfirmVm"/> which cancels the import if 
    /// the user cancels, otherwise calls the import which acts on the plan.
    /// </para>
    /// </summary>
    /// <returns>The task to await.</returns>
    [RelayCommand]
    private async Task ImportCsv()
    {
        FileDialogVm fileDialog = _fileDialogVmFactory.Create();

        fileDialog.Title = "Import CSV";
        fileDialog.ExtensionFilters = new[] { ".csv" };
        fileDialog.LocalProgramsRootDirectoryPath = _pathProvider.GetDeTokenizedPath(
            _pathProvider.GetDirectory("programs").Path);

        await _dialogService.ShowDialogAsync(fileDialog);
        if (fileDialog.Result == MessageBoxDialogResult.Cancel)
        {
            return;
        }
        string? path = fileDialog.SelectedPath;
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        if (!path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
        {
            path += ".csv";
        }
        // The file name, not the full path, is passed to the plan as the source name.
        string sourceFileName = _fileService.GetFileInfo(path).Name;

        string csv;
        // Read failures get their own message so they can be told apart from header or parse
        // problems.
        try
        {
            csv = await _fileService.ReadAllTextAsync(path, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            await _dialogService.ShowMessage(
                "CSV Import Error",
                "Failed to read file: " + _fileService.Problem(ex), "Okay", "Cancel");
            return;
        }
        // The kind comes from the file header, not from SelectedDataType, so the drop-down does
        // not affect imports.
        EntityKind? kindResult = _csvContractService.DetectKindFromCsv(csv);
        if (kindResult == null)
        {
            await _dialogService.ShowMessage(
                "CSV Import Error",
                "Header does not match known file types:\r\n\r\nMaterial, Material Profile, Die Sets",
                "Okay", "Cancel");
            return;
        }
        EntityKind kind = kindResult.Value;
        string title = SingularKindLabel(kind) + " Import";

        ImportPlanResult planResult;
        try
        {
            planResult = await _csvPersistenceService.PlanImportAsync(kind, csv, sourceFileName);
        }
        catch (Exception ex)
        {
            await _dialogService.ShowMessage(title, "Import failed: " + _fileService.Problem(ex), "Okay", "Cancel");
            return;
        }
        // A missing plan is treated the same as a status other than Ready; the fallback text is
        // used when no gate message is given.
        if (planResult.Status != ImportPlanStatus.Success || planResult.Plan is null)
        {
            await _dialogService.ShowMessage(title,
                planResult.GateFailureMessage ?? "The import file could not be parsed.", "Okay", "Cancel");
            return;
        }
        ImportPlan plan = planResult.Plan;

        // With nothing to create, update or delete, the import stops before either dialog is
        // shown.
        if (plan.Summary.TotalActionableCount == 0)
        {
            await _dialogService.ShowMessage(title, "No changes found. Nothing to Import.", "Okay", "Cancel");
            return;
        }

        ImportReviewVm reviewVm = _importReviewVmFactory.Create();
        reviewVm.SetPlan(plan);
        await _dialogService.ShowDialogAsync(reviewVm);
        // Here anything but Ok aborts, not just Cancel, unlike the file dialog checks above.
        if (reviewVm.Result != MessageBoxDialogResult.Okay)
        {
            return;
        }

        ImportConfirmVm confirmVm = _importConfirmVmFactory.Create();
        // The same plan instance that was reviewed is confirmed and then applied, so the user
        // approves exactly what runs.
        confirmVm.SetPlan(plan);
        await _dialogService.ShowDialogAsync(confirmVm);
        if (confirmVm.Result != MessageBoxDialogResult.Okay)
        {
            return;
        }

        ImportApplyResult applyResult;
        try
        {
            // Nothing has been changed before this call; every earlier exit leaves the data
            // untouched.
            applyResult = await _csvPersistenceService.ApplyImportAsync(plan);
        }
        catch (Exception ex)
        {
            await _dialogService.ShowMessage(title, "Import failed: " + _fileService.Problem(ex), "Okay", "Cancel");
            return;
        }
        // Aborted is a normal result rather than an exception, and it gets its own message with
        // the service's reason.
        if (applyResult.Status == ImportApplyStatus.Aborted)
        {
            await _dialogService.ShowMessage(title,
                "Aborted: " + (applyResult.ReasonMessage ?? "The import was aborted."), "Okay", "Cancel");
            return;
        }

        // Result summary.
        var parts = new List<string>();
        // Zero counts are left out, e.g. 3 created and 1 skipped gives "3 new · 1 skipped"; if
        // every count is zero, "No changes applied." is shown.
        if (applyResult.CreatedCount > 0)
        {
            parts.Add($"{applyResult.CreatedCount} new");
        }
        if (applyResult.UpdatedCount > 0)
        {
            parts.Add($"{applyResult.UpdatedCount} updated");
        }
        if (applyResult.DeletedCount > 0)
        {
            parts.Add($"{applyResult.DeletedCount} deleted");
        }
        if (applyResult.SkippedCount > 0)
        {
            parts.Add($"{applyResult.SkippedCount} skipped");
        }
        string detail = parts.Count > 0 ? string.Join(" · ", parts) : "No changes applied.";
        if (applyResult.BackupPath is not null)
        {
            // Only the file name of the backup is shown, not its folder.
            detail += $"\r\n\r\nBackup saved as\r\n{Path.GetFileName(applyResult.BackupPath)}";
        }
        await _dialogService.ShowMessage(title, detail, "Okay", "Cancel");
    }

    /// <summary>
    /// Show the <see cref="ImportRestoreVm"/>.
    /// </summary>
    /// <returns>The task to await.</returns>
    [RelayCommand]
    private async Task RestoreFromBackup()
    {
        // A new restore VM is created on each call, so no state carries over between openings.
        ImportRestoreVm restoreVm = _importRestoreVmFactory.Create();
        await _dialogService.ShowDialogAsync(restoreVm);
    }

    /// <summary>
    /// True when a removable drive is attached, so the Eject command’s CanExecute tracks
    /// device plug/unplug via the poll.
    /// </summary>
    private bool CanEjectDrive() => _fileService.GetRemovableDrives().Length > 0;

    /// <summary>
    /// Data-exchange wrapper over the shared <see cref="DriveEject"/> flow. 
    /// Called by the user pressing the Eject button.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEjectDrive))]
    private async Task EjectDrive()
    {
        await DriveEject.EjectAsync(_fileService, _dialogService, _directoryDialogVmFactory);
        // Re-queries the drives so the button disables once the last removable drive is gone.
        EjectDriveCommand.NotifyCanExecuteChanged();
    }

    #endregion Commands

    #region Helpers

    /// <summary>
    /// Maps the selected data type in the view to an EntityKind.
    /// </summary>
    /// <returns>The corresponding EntityKind value.</returns>
    private EntityKind GetSelectedKind() => SelectedDataType switch
    {
        "Die Sets" => EntityKind.DieSet,
        "Materials" => EntityKind.Material,
        "Profiles" => EntityKind.MaterialProfile,
        _ => EntityKind.Material
    };

    /// <summary>
    /// Maps an EntityKind back to its display label.
    /// </summary>
    /// <param name="kind">The EntityKind to label.</param>
    /// <returns>Display label for the kind.</returns>
    private static string KindLabel(EntityKind kind) => kind switch
    {
        EntityKind.Material => "Materials",
        EntityKind.MaterialProfile => "Profiles",
        EntityKind.DieSet => "Die Sets",
        _ => kind.ToString()
    };

    /// <summary>
    /// Singular display label for an entity kind, used in import status messages.
    /// </summary>
    /// <param name="kind">The entity kind to label.</param>
    /// <returns>The singular display label.</returns>
    private static string SingularKindLabel(EntityKind kind) => kind switch
    {
        EntityKind.Material => "Material",
        EntityKind.MaterialProfile => "Material Profile",
        EntityKind.DieSet => "Die Set",
        _ => kind.ToString()
    };

    #endregion Helpers
}
