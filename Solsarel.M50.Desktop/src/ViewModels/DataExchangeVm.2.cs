/*
 * Exports one entity kind (die sets, materials or profiles) to a CSV file, imports a CSV through a
 * plan, review, confirm and apply sequence, opens a restore dialog, and ejects removable drives.
 * For export, the data type picked in the UI is mapped to an EntityKind. Import ignores that
 * choice and detects the kind from the CSV header. The file text goes to the persistence service,
 * which builds an ImportPlan; that plan is shown in a review dialog and then a confirm dialog
 * before it is applied. Each failure along the way shows a message box and ends the command.
 * Export and import file dialogs open in the de-tokenized "programs" directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Domain.Exchange;
using Solsarel.Domain.Exchange.Csv;
using Solsarel.Gui.Avalonia.Files;
using Solsarel.M50.Desktop.ViewModels.Dialogs;

namespace Solsarel.M50.Desktop.ViewModels
{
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
        IEntityCsvContractService csvContractService
    ) : ViewModelBase
    {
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

        /// <summary>
        /// Display labels for the selector; GetSelectedKind must recognise each string, otherwise
        /// that choice exports materials.
        /// </summary>
        public string[] AvailableDataTypes { get; } = ["Die Sets", "Materials", "Profiles"];

        /// <summary>
        /// Generates the bindable SelectedDataType property; its initial value matches the first
        /// entry of AvailableDataTypes.
        /// </summary>
        [ObservableProperty]
        private string? _selectedDataType = "Die Sets";

        public override async Task OnActivatedAsync()
        {
            await base.OnActivatedAsync();
        }

        [RelayCommand]
        private async Task ExportCsv()
        {
            // The kind is captured before the dialog opens, so changing the selection while the
            // dialog is open does not change what is exported.
            EntityKind kind = GetSelectedKind();

            var fileDialog = _fileDialogVmFactory.Create();
            fileDialog.Title = $"Export {SelectedDataType} CSV";
            fileDialog.ExtensionFilters = [ ".csv" ];
            fileDialog.LocalProgramsRootDirectoryPath =
                _pathProvider.GetDeTokenizedPath(_pathProvider.GetDirectory("programs").Path);
            // Lower-cased kind plus a UTC timestamp, e.g. EntityKind.DieSet gives "dieset_"
            // followed by yyyyMMdd_HHmmss.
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

            // Case-insensitive, so a name ending in .CSV is kept as is; any other name gets .csv
            // appended.
            if (!path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            {
                path += ".csv";
            }

            // Exceptions from building the CSV, writing it, or reading its file info all end in
            // the same failure message.
            try
            {
                // The service returns the complete CSV text in memory, and only then is it written
                // to the chosen path.
                string csv = await _csvPersistenceService.ExportCsvAsync(kind);

                await _fileService.WriteAllTextAsync(path, csv, Encoding.UTF8);

                var savedFileInfo = _fileService.GetFileInfo(path);
                await _dialogService.ShowMessage("Export Successful", $"Saved to {savedFileInfo.Name}");
            }
            catch (Exception ex)
            {
                await _dialogService.ShowMessage("Export Failed", ex.Message);
            }
        }

        /// <summary>
        /// Exposed as ImportCsvCommand. The selected data type is not used here; the kind comes
        /// from the file's header.
        /// </summary>
        [RelayCommand]
        private async Task ImportCsv()
        {
            var fileDialog = _fileDialogVmFactory.Create();
            fileDialog.Title = "Import CSV";
            fileDialog.ExtensionFilters = [ ".csv" ];
            fileDialog.LocalProgramsRootDirectoryPath =
                _pathProvider.GetDeTokenizedPath(_pathProvider.GetDirectory("programs").Path);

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

            // As in export, a path not ending in .csv, in any case, has .csv appended before it is
            // read.
            if (!path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            {
                path += ".csv";
            }

            // Only the file name, not the full path, is passed to the planner along with the CSV
            // text.
            string sourceFileName = _fileService.GetFileInfo(path).Name;

            string csv;

            try
            {
                csv = await _fileService.ReadAllTextAsync(path, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                await _dialogService.ShowMessage("CSV Import Error", $"Failed to read file: {ex.Message}");
                return;
            }

            // Null means the header matched none of the known layouts; the message below lists the
            // three accepted kinds.
            EntityKind? kind = _csvContractService.DetectKindFromCsv(csv);

            if (kind == null)
            {
                await _dialogService.ShowMessage(
                    "CSV Import Error",
                    "Header does not match known file types:\r\n\r\nMaterial, Material Profile, Die Sets");
                return;
            }

            // Singular label, e.g. EntityKind.MaterialProfile gives "Material Profile Import".
            string title = SingularKindLabel(kind.Value) + " Import";

            ImportPlanResult planResult;

            try
            {
                // The plan returned here is what the review and confirm dialogs display and what
                // ApplyImportAsync receives afterwards.
                planResult = await _csvPersistenceService.PlanImportAsync(kind.Value, csv, sourceFileName);
            }
            catch (Exception ex)
            {
                await _dialogService.ShowMessage(title, $"Import failed: {ex.Message}");
                return;
            }

            // A non-success status or a missing plan both stop here. The service's gate message is
            // shown when present, and a generic parse message otherwise.
            if (planResult.Status != ImportPlanStatus.Success || planResult.Plan == null)
            {
                await _dialogService.ShowMessage(title,
                    planResult.GateFailureMessage ?? "The import file could not be parsed.");
                return;
            }

            ImportPlan plan = planResult.Plan;

            // A plan with no actionable rows skips both dialogs and the apply step.
            if (plan.Summary.TotalActionableCount == 0)
            {
                await _dialogService.ShowMessage(title, "No changes found. Nothing to Import.");
                return;
            }

            var reviewVm = _importReviewVmFactory.Create();
            reviewVm.SetPlan(plan);

            await _dialogService.ShowDialogAsync(reviewVm);

            // Only an explicit Okay continues, here and after the confirm dialog; Cancel or any
            // other result ends the import.
            if (reviewVm.Result != MessageBoxDialogResult.Okay)
            {
                return;
            }

            var confirmVm = _importConfirmVmFactory.Create();
            confirmVm.SetPlan(plan);

            await _dialogService.ShowDialogAsync(confirmVm);

            if (confirmVm.Result != MessageBoxDialogResult.Okay)
            {
                return;
            }

            ImportApplyResult applyResult;

            try
            {
                applyResult = await _csvPersistenceService.ApplyImportAsync(plan);
            }
            catch (Exception ex)
            {
                await _dialogService.ShowMessage(title, $"Import failed: {ex.Message}");
                return;
            }

            // Aborted is the only apply status treated as failure; every other status falls
            // through to the count summary.
            if (applyResult.Status == ImportApplyStatus.Aborted)
            {
                await _dialogService.ShowMessage(title,
                    $"Aborted: {applyResult.ReasonMessage ?? "The import was aborted."}");
                return;
            }

            // Only non-zero counts are listed and joined with a middle dot. For example,
            // CreatedCount 3, UpdatedCount 0, DeletedCount 1 and SkippedCount 2 give "3 new · 1
            // deleted · 2 skipped".
            var parts = new List<string>();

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

            // If all four counts are zero, the fallback text is shown instead of an empty message.
            string message = parts.Count > 0
                ? string.Join(" · ", parts)
                : "No changes applied.";

            // When the service reports a backup, only its file name is appended, not the full
            // path.
            if (applyResult.BackupPath != null)
            {
                message += $"\r\n\r\nBackup saved as\r\n{Path.GetFileName(applyResult.BackupPath)}";
            }

            await _dialogService.ShowMessage(title, message);
        }

        /// <summary>
        /// Opens the restore dialog; this command does nothing with its result after it closes.
        /// </summary>
        [RelayCommand]
        private async Task RestoreFromBackup()
        {
            var restoreVm = _importRestoreVmFactory.Create();

            await _dialogService.ShowDialogAsync(restoreVm);
        }

        /// <summary>
        /// Same rule as the eject command in the backup view: enabled only while at least one
        /// removable drive is reported.
        /// </summary>
        private bool CanEjectDrive()
        {
            return
                _fileService.GetRemovableDrives().Length > 0;
        }

        [RelayCommand(CanExecute = nameof(CanEjectDrive))]
        private async Task EjectDrive()
        {
            var removableDrives = _fileService.GetRemovableDrives();

            string? removableDrivePath;
            MessageBoxDialogResult result;

            // A single drive is confirmed by name. Any other count, including zero if drives
            // changed after CanExecute was evaluated, goes through a directory dialog restricted
            // to removable disks.
            if (removableDrives.Length == 1)
            {
                removableDrivePath = removableDrives[0].RootDirectory.FullName;

                result = await _dialogService.ShowMessage("Eject removable device", $"Eject {removableDrives[0].Name}?", yesNo: true);
            }
            else
            {
                var directoryDialog = _directoryDialogVmFactory.Create();
                directoryDialog.RemovableDisksOnly = true;
                directoryDialog.Title = "Select removable drive";

                await _dialogService.ShowDialogAsync(directoryDialog);

                result = directoryDialog.Result;
                removableDrivePath = directoryDialog.SelectedPath;
            }

            // Cancel from either path stops before ejecting; an empty selected path also stops
            // without a message.
            if (result == MessageBoxDialogResult.Cancel)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(removableDrivePath))
            {
                return;
            }

            _fileService.EjectRemovableDrive(removableDrivePath);

            await _dialogService.ShowMessage("Device ejected", "Removable drive ejected successfully.");

            // Re-queries CanEjectDrive so the command is disabled once the last drive is gone.
            EjectDriveCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Maps the selector label to an EntityKind; a null or unrecognised label falls back to
        /// Material.
        /// </summary>
        private EntityKind GetSelectedKind()
        {
            return SelectedDataType switch
            {
                "Die Sets" => EntityKind.DieSet,
                "Materials" => EntityKind.Material,
                "Profiles" => EntityKind.MaterialProfile,
                _ => EntityKind.Material
            };
        }

        /// <summary>
        /// Plural counterpart of SingularKindLabel, using the same strings as AvailableDataTypes;
        /// any other kind is shown by its enum name.
        /// </summary>
        private static string KindLabel(EntityKind kind)
        {
            return kind switch
            {
                EntityKind.Material => "Materials",
                EntityKind.MaterialProfile => "Profiles",
                EntityKind.DieSet => "Die Sets",
                _ => kind.ToString()
            };
        }

        /// <summary>
        /// Supplies the import dialog titles, e.g. EntityKind.DieSet gives "Die Set"; any kind
        /// outside the three listed is shown by its enum name.
        /// </summary>
        private static string SingularKindLabel(EntityKind kind)
        {
            return kind switch
            {
                EntityKind.Material => "Material",
                EntityKind.MaterialProfile => "Material Profile",
                EntityKind.DieSet => "Die Set",
                _ => kind.ToString()
            };
        }
    }
}
