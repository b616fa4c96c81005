using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Domain.MaterialProfiles;
using Solsarel.M50.Desktop;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.Tests.Library;

/// <summary>
/// A dialog service that plays the operator: it activates each dialog, lets the test fill it in,
/// and presses Okay; message boxes are answered Okay.
/// </summary>
internal sealed class OperatorDialogService : IDialogService
{
    public Func<DialogViewModelBase, Task> Fill { get; set; } = _ => Task.CompletedTask;

    public async Task ShowDialogAsync(DialogViewModelBase viewModel)
    {
        await viewModel.OnActivatedAsync();
        await Fill(viewModel);
        // The import review and confirm dialogs name their okay "Apply".
        var okay = (viewModel.GetType().GetProperty("OkaySelectedCommand") ?? viewModel.GetType().GetProperty("ApplySelectedCommand"))!
            .GetValue(viewModel) as System.Windows.Input.ICommand;
        okay!.Execute(null);
        await viewModel.OnDeactivatedAsync();
    }

    public Task<MessageBoxDialogResult> ShowMessage(string title, string message, string okayText = "Okay",
        string cancelText = "Cancel", bool cancelVisible = false) => Task.FromResult(MessageBoxDialogResult.Okay);
}

internal sealed class Factory<T>(Func<T> create) : IFactory<T>
{
    public T Create() => create();
}

internal sealed class PlainFormatter : IStringFormatter
{
    public string FormatLength(double length) => length.ToString(CultureInfo.InvariantCulture);
    public string FormatAngle(double angle) => angle.ToString(CultureInfo.InvariantCulture);
}

internal static class LibraryTestKit
{
    /// <summary>
    /// A profile editor with no profile parsers: enough for entities without an encoded profile.
    /// </summary>
    public static ProfileEditVm ProfileEditVm() =>
        new(new ProfileFactory([]), new ProfileParametersVmFactory(new ServiceCollection().BuildServiceProvider()));
}
