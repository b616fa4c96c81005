/*
 * Turns a FileCheck into a go or no-go answer, showing the refusal as an error or asking the user
 * to confirm overwriting the existing file.
 */
using Solsarel.Core.Dialog;

namespace Solsarel.Core.Files;

public static class FileCheckDialogs
{
    public static async Task<bool> ProceedAsync(this IDialogService dialogs, FileCheck check)
    {
        if (check.Refused != null)
        {
            await dialogs.ShowMessage("Error", check.Refused, "Okay", "Cancel", false);
            return false;
        }
        // Any dialog result other than Okay counts as a cancel.
        return check.Taken == null || await dialogs.ShowMessage("Overwrite existing file?",
            $"Overwrite {FileOperations.Shown(check.Taken)}?", "Overwrite", "Cancel", true) == MessageBoxDialogResult.Okay;
    }
}
