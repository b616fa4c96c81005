/*
 * Outcome of a message box; Cancel comes first, so it is the default value.
 */
namespace Solsarel.Core.Dialog;

public enum MessageBoxDialogResult
{
    Cancel,
    Okay
}
