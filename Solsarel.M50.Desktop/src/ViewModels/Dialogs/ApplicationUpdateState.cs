/*
 * Lists application update dialog stages: confirmation, in progress, complete.
 */
namespace Solsarel.M50.Desktop.ViewModels.Dialogs
{
    public enum ApplicationUpdateState
    {
        Confirmation,
        InProgress,
        Complete,
    }
}
