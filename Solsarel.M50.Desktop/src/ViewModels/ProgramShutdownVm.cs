/*
 * Backs the exit and machine shutdown commands. Each command first asks for confirmation and stops
 * if the user cancels. Otherwise it waits behind a maintenance dialog while a critical update
 * operation is in progress, then asks the application control to exit or shut down. The shutdown
 * command is enabled only when the application control reports that shutdown is possible.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Core.Updates;
using Solsarel.Gui.Avalonia.SingleWindowApplication;
using Solsarel.M50.Desktop.ViewModels.Dialogs;

namespace Solsarel.M50.Desktop.ViewModels;

public partial class ProgramShutdownVm : ViewModelBase
{
    private readonly IDialogService _dialogService;
    private readonly IApplicationControl _applicationControl;
    private readonly IUpdateManager _updateManager;
    private readonly IFactory<MaintenanceWaitDialogVm> _maintenanceWaitDialogFactory;

    [RelayCommand]
    private async Task ExitProgram()
    {
        // Only an explicit Cancel result aborts; any other result goes on to exit.
        if (await _dialogService.ShowMessage("Exit Application", "Are you sure you want to exit the application?", "Okay", "Cancel", true) ==
            MessageBoxDialogResult.Cancel)
        {
            return;
        }

        await WaitForCriticalOperationsIfAnyAsync();
        
        _applicationControl.ProgramExit();
    }

    private bool CanShutdown() => _applicationControl.CanShutdown();

    [RelayCommand(CanExecute = nameof(CanShutdown))]
    private async Task ShutdownApplication()
    {
        if (await _dialogService.ShowMessage("Shutdown Machine", "Are you sure you want to shutdown the machine?", "Okay", "Cancel", true) ==
            MessageBoxDialogResult.Cancel)
        {
            return;
        }

        await WaitForCriticalOperationsIfAnyAsync();

        _applicationControl.Shutdown();
    }

    /// <summary>
    /// Returns at once when no critical operation is running; otherwise it awaits the wait dialog,
    /// so the caller's exit or shutdown call runs only after the dialog has closed.
    /// </summary>
    private async Task WaitForCriticalOperationsIfAnyAsync()
    {
        if (_updateManager.IsAnyCriticalOperationInProgress() == false)
        {
            return;
        }

        var dialogVm = _maintenanceWaitDialogFactory.Create();
        await _dialogService.ShowDialogAsync(dialogVm);
    }

    public ProgramShutdownVm(IDialogService dialogService, IApplicationControl applicationControl, IUpdateManager updateManager, IFactory<MaintenanceWaitDialogVm> maintenanceWaitDialogFactory)
    {
        _dialogService = dialogService;
        _applicationControl = applicationControl;
        _updateManager = updateManager;
        _maintenanceWaitDialogFactory = maintenanceWaitDialogFactory;
    }
}
