namespace Solsarel.Core.Dialog;

/// <summary>
/// Base of every dialog view model. The dialog host takes WaitForCloseAsync before it shows the
/// dialog and awaits it; the dialog ends itself with CloseDialog after setting its own Result.
/// </summary>
public abstract class DialogViewModelBase : ViewModelBase
{
    private TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Completes at the next CloseDialog. Each showing of the dialog waits on its own task.
    /// </summary>
    public Task WaitForCloseAsync() => _closed.Task;

    protected void CloseDialog()
    {
        var closed = _closed;
        // A fresh task is in place before anyone resumes, so the dialog can be shown again.
        _closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        closed.TrySetResult();
    }
}
