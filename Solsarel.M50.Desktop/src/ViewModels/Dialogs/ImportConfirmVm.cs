using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core.Dialog;
using Solsarel.Domain.Exchange;
using Solsarel.Domain.Exchange.Csv;

namespace Solsarel.M50.Desktop.ViewModels.Dialogs;

/// <summary>
/// Import-confirm dialog: text-only, forced verb choice.
///
/// Inputs:
/// <list type="number">
/// <item>
/// The <see cref="ImportPlan"/> passed in via <see cref="SetPlan"/> —
/// summary counts only; the operator cannot inspect individual
/// rows from this dialog.
/// </item>
/// </list>
///
/// <para><b>Forced-choice semantics.</b> The operator must commit to
/// either applying the import or abandoning the whole operation:</para>
///
/// <list type="bullet">
/// <item>
/// <b>Apply selected</b> — sets <see cref="Result"/> to
/// <see cref="MessageBoxDialogResult.Okay"/> and closes the dialog.
/// </item>
/// <item>
/// <b>Cancel selected</b> — sets <see cref="Result"/> to
/// <see cref="MessageBoxDialogResult.Cancel"/> and closes the dialog.
/// </item>
/// </list>
/// </summary>
public partial class ImportConfirmVm : DialogViewModelBase
{
    /// <summary>
    /// The operator's commit-or-abandon choice.
    /// </summary>
    public MessageBoxDialogResult Result { get; private set; }

    public ImportPlan? Plan { get; private set; }

    [ObservableProperty]
    private string _headerTitle = string.Empty;

    [ObservableProperty]
    private string _countsLine = string.Empty;

    [ObservableProperty]
    private string _sourceFileName = string.Empty;

    [ObservableProperty]
    private string _backupFileName = string.Empty;

    /// <summary>
    /// Replaces every header string from the given plan, so calling it again shows the new plan
    /// with nothing left from the old one.
    /// </summary>
    public void SetPlan(ImportPlan plan)
    {
        Plan = plan;
        HeaderTitle = SingularKindLabel(plan.Kind) + " Import Confirm";
        SourceFileName = plan.SourceFileName;
        // Only the file name is shown, not the directory. A null path gives an empty string
        // instead of null.
        BackupFileName = System.IO.Path.GetFileName(plan.ProposedBackupPath)
            ?? string.Empty;
        CountsLine = ComposeCountsLine(plan.Summary);
    }

    [RelayCommand]
    private void ApplySelected()
    {
        // Result is set before CloseDialog so the choice is already in place when the dialog
        // closes.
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
    /// Kinds not listed here fall back to the enum member name, so the title is never blank.
    /// </summary>
    private static string SingularKindLabel(EntityKind kind) => kind switch
    {
        EntityKind.Material => "Material",
        EntityKind.MaterialProfile => "Material Profile",
        EntityKind.DieSet => "Die Set",
        _ => kind.ToString(),
    };

    /// <summary>
    /// Compose the counts strip:
    /// "{N} new · {N} updated · {N} deleted". Zero-count
    /// verbs are omitted.
    /// </summary>
    private static string ComposeCountsLine(ImportPlanSummary summary)
    {
        // Example: 3 creates, 0 updates and 2 deletes give "3 new · 2 deleted". With all counts
        // zero the line is an empty string.
        var parts = new List<string>();
        if (summary.CreateCount > 0)
            parts.Add($"{summary.CreateCount} new");
        if (summary.UpdateCount > 0)
            parts.Add($"{summary.UpdateCount} updated");
        if (summary.DeleteCount > 0)
            parts.Add($"{summary.DeleteCount} deleted");
        return string.Join(" · ", parts);
    }
}
