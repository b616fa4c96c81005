/*
 * Shows a waiting message while the update manager finishes its critical operations, then closes
 * itself. On activation it waits through a token that cancels after five minutes. A timeout or any
 * other exception is only logged, so each outcome of the wait still reaches the close call. The
 * close is sent through the Avalonia UI-thread dispatcher.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Solsarel.Core.Dialog;
using Solsarel.Core.Updates;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Solsarel.M50.Desktop.ViewModels.Dialogs;

public partial class MaintenanceWaitDialogVm : DialogViewModelBase
{
    private readonly IUpdateManager _updateManager;
    private readonly ILogger<MaintenanceWaitDialogVm> _logger;

    /// <summary>
    /// Upper bound on the wait; when it passes, the token cancels and the dialog closes even though
    /// the operations may still be running.
    /// </summary>
    private static readonly TimeSpan WaitTimeout = TimeSpan.FromMinutes(5);

    [ObservableProperty]
    private string _statusMessage = "System operation in progress.\r\n\r\nThe device will shut down once it finishes.";

    public MaintenanceWaitDialogVm(
        IUpdateManager updateManager,
        ILogger<MaintenanceWaitDialogVm> logger)
    {
        _updateManager = updateManager;
        _logger = logger;
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();

        try
        {
            // Disposing the source when the try block exits also stops its timer.
            using var cts = new CancellationTokenSource(WaitTimeout);
            await _updateManager.WaitForCriticalOperationsAsync(cts.Token);
            _logger.LogDebug("Critical operations completed; closing wait dialog");
        }
        catch (OperationCanceledException)
        {
            // The five-minute cancellation lands here; it is logged as a warning and control falls
            // through to the close below.
            _logger.LogWarning(
                "Critical-operations wait dialog timed out after {Timeout}; closing anyway",
                WaitTimeout);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error waiting for critical-operations completion");
        }

        // Sits outside the try/catch so it runs after success, timeout or error alike.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(CloseDialogPublic);
    }

    private void CloseDialogPublic()
    {
        CloseDialog();
    }
}
