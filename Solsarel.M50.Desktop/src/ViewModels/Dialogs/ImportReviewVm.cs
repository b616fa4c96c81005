using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core.Dialog;
using Solsarel.Domain.Exchange;
using Solsarel.Domain.Exchange.Csv;

namespace Solsarel.M50.Desktop.ViewModels.Dialogs;

/// <summary>
/// Import-review dialog: per-row diff list + Apply/Cancel buttons.
///
/// Inputs:
/// <list type="number">
/// <item>
/// The <see cref="ImportPlan"/> has already been computed upstream
/// so the dialog is purely informational once opened.
/// </item>
/// </list>
///
/// <para><b>Action button semantics.</b></para>
/// <list type="bullet">
/// <item><b>Apply selected</b> — sets <see cref="Result"/> to
/// <see cref="MessageBoxDialogResult.Okay"/>; the operator has chosen
/// to commit.</item>
/// <item><b>Cancel selected</b> — sets <see cref="Result"/> to
/// <see cref="MessageBoxDialogResult.Cancel"/>; the operator abandons the
/// operation.</item>
/// </list>
/// </summary>
public partial class ImportReviewVm : DialogViewModelBase
{
    /// <summary>
    /// The operator's commit-or-abandon choice.
    /// </summary>
    public MessageBoxDialogResult Result { get; private set; }

    /// <summary>The plan currently on display.</summary>
    public ImportPlan? Plan { get; private set; }

    // ── Header strip ──────────────────────────────────────────────
    [ObservableProperty]
    private string _headerTitle = string.Empty;

    [ObservableProperty]
    private string _countsLine = string.Empty;

    [ObservableProperty]
    private string _sourceFileName = string.Empty;

    [ObservableProperty]
    private bool _hasCreates;

    [ObservableProperty]
    private bool _hasUpdates;

    [ObservableProperty]
    private bool _hasDeletes;

    [ObservableProperty]
    private bool _hasWarnings;

    /// <summary>Rows to be created.</summary>
    public ObservableCollection<ImportRowDecisionVm> Creates { get; } = new();

    /// <summary>Rows to be updated.</summary>
    public ObservableCollection<ImportRowDecisionVm> Updates { get; } = new();

    /// <summary>Rows to be deleted.</summary>
    public ObservableCollection<ImportRowDecisionVm> Deletes { get; } = new();

    /// <summary>Skipped rows.</summary>
    public ObservableCollection<ImportRowDecisionVm> Warnings { get; } = new();

    /// <summary>Populate the dialog from a freshly computed plan.</summary>
    public void SetPlan(ImportPlan plan)
    {
        // Can be called again. Every list and flag is rebuilt from the new plan.
        Plan = plan;

        HeaderTitle = SingularKindLabel(plan.Kind) + " Import Review";
        SourceFileName = plan.SourceFileName;

        // Cleared first so that a second plan replaces the rows of the first instead of adding to
        // them.
        Creates.Clear();
        Updates.Clear();
        Deletes.Clear();
        Warnings.Clear();

        foreach (var row in plan.Rows)
        {
            var vm = new ImportRowDecisionVm(row);
            // Rows whose kind is not one of these four go into no list, so they are neither shown
            // nor counted.
            switch (row.RowKind)
            {
                case ImportRowKind.Create:  Creates.Add(vm);  break;
                case ImportRowKind.Update:  Updates.Add(vm);  break;
                case ImportRowKind.Delete:  Deletes.Add(vm);  break;
                case ImportRowKind.SkippedWarning: Warnings.Add(vm); break;
            }
        }

        // Set after all rows are sorted into lists, so each flag matches the final list. Each flag
        // is false when its list is empty.
        HasCreates   = Creates.Count   > 0;
        HasUpdates   = Updates.Count   > 0;
        HasDeletes   = Deletes.Count   > 0;
        HasWarnings  = Warnings.Count  > 0;

        // Counts come from the sorted lists, not from a plan summary, so the strip always matches
        // the rows shown. Example: 2 creates and 1 skipped row give "2 new · 1 skipped".
        CountsLine = ComposeCountsLine(Creates.Count, Updates.Count, Deletes.Count, Warnings.Count);
    }

    /// <summary>
    /// Result is set before CloseDialog so the choice is already in place when the dialog closes.
    /// </summary>
    [RelayCommand]
    private void ApplySelected()
    {
        Result = MessageBoxDialogResult.Okay;
        CloseDialog();
    }

    [RelayCommand]
    private void CancelSelected()
    {
        Result = MessageBoxDialogResult.Cancel;
        CloseDialog();
    }

    /// <summary>
    /// Per-kind singular label used in the dialog title.
    /// </summary>
    private static string SingularKindLabel(EntityKind kind) => kind switch
    {
        EntityKind.Material          => "Material",
        EntityKind.MaterialProfile   => "Material Profile",
        EntityKind.DieSet            => "Die Set",
        _                            => kind.ToString(),
    };

    /// <summary>
    /// Compose the counts strip:
    /// "{N} new · {N} updated · {N} deleted · {N} skipped". Zero-count
    /// verbs are omitted.
    /// </summary>
    private static string ComposeCountsLine(
        int creates,
        int updates,
        int deletes,
        int warnings)
    {
        var parts = new List<string>();
        if (creates > 0) parts.Add($"{creates} new");
        if (updates > 0) parts.Add($"{updates} updated");
        if (deletes > 0) parts.Add($"{deletes} deleted");
        // Rows held in Warnings are labelled "skipped" here.
        if (warnings > 0) parts.Add($"{warnings} skipped");
        return string.Join(" · ", parts);
    }
}

/// <summary>
/// Per-row VM for the import-review dialog. Wraps the
/// <see cref="ImportRowDecision"/> record and exposes the labelled
/// status string.
/// </summary>
public class ImportRowDecisionVm
{
    /// <summary>Underlying decision; exposed for DataTemplate binding.</summary>
    public ImportRowDecision Row { get; }

    /// <summary>User-facing status keyword: NEW / UPDATE / DELETE / SKIPPED.</summary>
    public string StatusLabel { get; }

    /// <summary>Display key for the row; mirrors Row.DisplayKey.</summary>
    public string DisplayKey => Row.DisplayKey;

    /// <summary>Warning message; mirrors Row.WarningMessage.</summary>
    public string WarningMessage => Row.WarningMessage;

    /// <summary>Field-diffs collection; mirrors Row.FieldDiffs.</summary>
    public IReadOnlyList<ImportFieldDiff> FieldDiffs => Row.FieldDiffs;

    /// <summary>
    /// For each of the four known kinds exactly one of these flags is true. For any other kind all
    /// four are false.
    /// </summary>
    public bool IsCreate => Row.RowKind == ImportRowKind.Create;
    public bool IsUpdate => Row.RowKind == ImportRowKind.Update;
    public bool IsDelete => Row.RowKind == ImportRowKind.Delete;
    public bool IsSkipped => Row.RowKind == ImportRowKind.SkippedWarning;

    public ImportRowDecisionVm(ImportRowDecision row)
    {
        Row = row;
        // Worked out once in the constructor because Row never changes. Kinds not listed here show
        // "?".
        StatusLabel = row.RowKind switch
        {
            ImportRowKind.Create  => "NEW",
            ImportRowKind.Update  => "UPDATE",
            ImportRowKind.Delete  => "DELETE",
            ImportRowKind.SkippedWarning => "SKIPPED",
            _                     => "?",
        };
    }
}
