using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Gui.Avalonia.SingleWindowApplication;

namespace Solsarel.Tests.Part;

/// <summary>
/// Answers every message with Okay and every name entry with the next of the given names; other
/// dialogs are handed to onDialog.
/// </summary>
public sealed class PartDialogs(params string[] names) : IDialogService
{
    private readonly Queue<string> _names = new(names);

    public Action<DialogViewModelBase>? OnDialog { get; set; }

    public Task ShowDialogAsync(DialogViewModelBase viewModel)
    {
        if (viewModel is SingleVirtualKeyboardEntryDialogVm entry)
        {
            entry.EntryText = _names.Dequeue();
            entry.OkaySelectedCommand.Execute(null);
        }
        else
        {
            OnDialog?.Invoke(viewModel);
        }
        return Task.CompletedTask;
    }

    public Task<MessageBoxDialogResult> ShowMessage(string title, string message, string okayText = "Okay",
        string cancelText = "Cancel", bool cancelVisible = false) => Task.FromResult(MessageBoxDialogResult.Okay);
}

public sealed class Factory<T>(Func<T> create) : IFactory<T>
{
    public T Create() => create();
}
