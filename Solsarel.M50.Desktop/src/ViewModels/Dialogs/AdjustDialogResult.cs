/*
 * Lists the outcomes of an adjust dialog: okay, adjust bend, adjust part.
 */
namespace Solsarel.M50.Desktop.ViewModels.Dialogs
{
    public enum AdjustDialogResult
    {
        Okay,
        AdjustBend,
        AdjustPart,
    }
}
