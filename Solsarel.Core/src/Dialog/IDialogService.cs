using Solsarel.Core.Files;

namespace Solsarel.Core.Dialog;

/// <summary>
/// Shows dialogs. The async members are the current API. ShowFileDialog and ShowMessageDialog are
/// the older synchronous descriptor API that only the multi-document file handlers use; a service
/// without modal synchronous dialogs leaves them out and they throw NotSupportedException.
/// </summary>
public interface IDialogService
{
    /// <summary>
    /// Shows the dialog and completes when it closes.
    /// </summary>
    Task ShowDialogAsync(DialogViewModelBase viewModel);

    Task<MessageBoxDialogResult> ShowMessage(string title, string message, string okayText = "Okay",
        string cancelText = "Cancel", bool cancelVisible = false);

    /// <summary>
    /// A message with only the okay button.
    /// </summary>
    Task ShowErrorDialogAsync(string title, string message) => ShowMessage(title, message);

    FileDialogResult ShowFileDialog(DialogDescriptorFiles descriptor) =>
        throw new NotSupportedException($"{GetType().Name} has no synchronous file dialog.");

    DialogResultStandard ShowMessageDialog(DialogDescriptor descriptor) =>
        throw new NotSupportedException($"{GetType().Name} has no synchronous message dialog.");
}
