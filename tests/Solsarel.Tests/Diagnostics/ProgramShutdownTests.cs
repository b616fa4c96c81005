/*
 * Checks that the exit command asks the user and exits the program once when the answer is Okay
 * and not at all when it is Cancel. The dialog stub returns its fixed answer for every message,
 * and the control stub counts ProgramExit calls and throws on Shutdown or ProgramRestart, so
 * either call fails the test.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Solsarel.Core.Dialog;
using Solsarel.Core.Updates;
using Solsarel.Gui.Avalonia.SingleWindowApplication;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.Tests.Diagnostics;

public class ProgramShutdownTests
{
    sealed class AnsweringDialogService(MessageBoxDialogResult answer) : IDialogService
    {
        public Task ShowDialogAsync(DialogViewModelBase viewModel) => Task.CompletedTask;

        /// <summary>
        /// Every message gets the same answer, whatever its text or buttons.
        /// </summary>
        public Task<MessageBoxDialogResult> ShowMessage(string title, string message, string okayText = "Okay",
            string cancelText = "Cancel", bool cancelVisible = false) => Task.FromResult(answer);
    }

    sealed class RecordingApplicationControl : IApplicationControl
    {
        /// <summary>
        /// Counts ProgramExit calls.
        /// </summary>
        public int Exits;
        public void ProgramExit() => Exits++;
        public void Shutdown() => throw new InvalidOperationException("not expected");
        public bool CanShutdown() => true;
        public void ProgramRestart() => throw new InvalidOperationException("not expected");
    }

    /// <summary>
    /// The update manager is built with null services and empty settings, and the last argument is
    /// null.
    /// </summary>
    static ProgramShutdownVm CreateVm(MessageBoxDialogResult answer, RecordingApplicationControl control) =>
        new(new AnsweringDialogService(answer), control,
            new DebugUpdateManager(null!, null!, null!, null!, null!, null!, NullLogger<DebugUpdateManager>.Instance)
            {
                UpdateServerUrl = "", UpdateServerRootPath = "", ApplicationId = "", DistributionFileName = ""
            },
            null!);

    [Fact]
    public async Task ConfirmedExitExitsTheProgram()
    {
        var control = new RecordingApplicationControl();

        await CreateVm(MessageBoxDialogResult.Okay, control).ExitProgramCommand.ExecuteAsync(null);

        // One confirmed command exits exactly once.
        Assert.Equal(1, control.Exits);
    }

    [Fact]
    public async Task CancelledExitKeepsTheProgramRunning()
    {
        var control = new RecordingApplicationControl();

        await CreateVm(MessageBoxDialogResult.Cancel, control).ExitProgramCommand.ExecuteAsync(null);

        // A Cancel answer leaves the exit count at zero.
        Assert.Equal(0, control.Exits);
    }
}
