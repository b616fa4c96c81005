using System;
using System.Threading.Tasks;
using Solsarel.Core.Dialog;
using Solsarel.Core.Updates;
using Solsarel.Core.Updates.Maintenance;
using Solsarel.Gui.Avalonia.SingleWindowApplication;
using Solsarel.M50.Desktop.ViewModels;
using Solsarel.M50.Desktop.ViewModels.Dialogs;

namespace Solsarel.M50.Desktop;

/// <summary>
/// Presents the system update dialog during startup only when pending system
/// work exists, then waits for that dialog to close.
/// </summary>
internal static class StartupSystemUpdates
{
    /// <summary>
    /// Returns whether startup may continue (no pending work remains) and whether
    /// the dialog completed its controller check.
    ///
    /// While the pending work is planned a loading view is shown. Without pending
    /// work the previous content is restored, provided nothing else replaced the
    /// loading view and no dialog is visible.
    /// </summary>
    public static async Task<(bool ContinueStartup, bool ControllerCheckCompleted)> CheckAsync(
        SingleWindowApplicationMainWindowVm window,
        IUpdateManager updates,
        Func<SystemUpdateDialogVm> createDialog,
        Func<Task> waitForController)
    {
        var menu = window.ActiveContentVm;
        var loading = new StartupLoadingVm();
        // The loading view replaces the menu before planning, so the menu stays deactivated while
        // update work is planned.
        window.ActiveContentVm = loading;
        if (menu?.IsActive == true)
        {
            menu.UnbindView();
            // Continuations must stay on the UI thread because window state is changed after each
            // await.
            await menu.OnDeactivatedAsync().ConfigureAwait(true);
        }

        var pending = await updates.PlanSystemUpdateAsync().ConfigureAwait(true);

        if (!pending.HasWork)
        {
            // The menu is restored only if nothing else took over the screen during planning;
            // otherwise it stays unbound.
            if (window.ActiveContentVm == loading && !window.DialogIsVisible)
            {
                window.ActiveContentVm = menu;
                if (menu is not null)
                {
                    menu.BindView();
                    await menu.OnActivatedAsync().ConfigureAwait(true);
                }
            }

            // Startup continues, but the controller check was never run.
            return (true, false);
        }

        var dialog = createDialog();
        // The dialog receives the plan already computed and the controller wait before it is
        // shown.
        dialog.CheckPendingUpdatesOnStartup = true;
        dialog.InitialStartupPlan = pending;
        dialog.WaitForControllerAsync = waitForController;
        await window.ShowDialog(dialog).ConfigureAwait(true);

        // Startup continues only if the plan has no work left when the dialog closes.
        return (!dialog.Plan.HasWork, dialog.ControllerCheckCompleted);
    }
}
