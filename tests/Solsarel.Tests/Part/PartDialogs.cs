using Solsarel.Core.Dialog;
using Solsarel.Gui.Avalonia.SingleWindowApplication;

namespace Solsarel.Tests.Part;

/// <summary>
/// Answers every message with Okay and every name entry with the next of the given names; other
/// dialogs are activated and handed to OnDialog, which plays the operator.
/// </summary>
public sealed class PartDialogs(params string[] names) : IDialogService
{
    private readonly Queue<string> _names = new(names);

    public Func<DialogViewModelBase, Task> OnDialog { get; set; } = _ => Task.CompletedTask;

    public async Task ShowDialogAsync(DialogViewModelBase viewModel)
    {
        if (viewModel is SingleVirtualKeyboardEntryDialogVm entry)
        {
            entry.EntryText = _names.Dequeue();
            entry.OkaySelectedCommand.Execute(null);
            return;
        }
        await viewModel.OnActivatedAsync();
        await OnDialog(viewModel);
        await viewModel.OnDeactivatedAsync();
    }

    public Task<MessageBoxDialogResult> ShowMessage(string title, string message, string okayText = "Okay",
        string cancelText = "Cancel", bool cancelVisible = false) => Task.FromResult(MessageBoxDialogResult.Okay);
}
