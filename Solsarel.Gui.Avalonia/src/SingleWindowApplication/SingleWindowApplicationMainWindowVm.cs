using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Gui.Avalonia.VirtualKeyboard;

namespace Solsarel.Gui.Avalonia.SingleWindowApplication;

/// <summary>
/// The single window's content: the active screen, the dialog shown over it, and the on-screen
/// keyboard. A dialog opened from within a dialog is shown over it; closing it shows the one
/// beneath again.
/// </summary>
public partial class SingleWindowApplicationMainWindowVm : ViewModelBase
{
    private readonly ILogger<SingleWindowApplicationMainWindowVm>? _logger;
    private readonly List<DialogViewModelBase> _openDialogs = new();

    [ObservableProperty] private ViewModelBase? _activeContentVm;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DialogIsVisible))]
    private DialogViewModelBase? _activeDialogVm;

    public SingleWindowApplicationMainWindowVm(ViewModelBase mainContent,
        ILogger<SingleWindowApplicationMainWindowVm>? logger)
    {
        _logger = logger;
        ActiveContentVm = mainContent;
    }

    public bool DialogIsVisible => ActiveDialogVm is not null;

    public VirtualKeyboardVm VirtualKeyboardVm { get; } = new();

    /// <summary>
    /// Shows the dialog over the active content and completes when the dialog closes itself.
    /// </summary>
    public async Task ShowDialog(DialogViewModelBase dialog)
    {
        // Taken before activation, so a dialog that closes while activating is not waited for
        // again.
        var closed = dialog.WaitForCloseAsync();
        _logger?.LogInformation("Showing dialog {Dialog}", dialog.GetType().Name);
        _openDialogs.Add(dialog);
        ActiveDialogVm = dialog;
        try
        {
            dialog.BindView();
            await dialog.OnActivatedAsync();
            await closed;
        }
        finally
        {
            dialog.UnbindView();
            await dialog.OnDeactivatedAsync();
            _openDialogs.Remove(dialog);
            ActiveDialogVm = _openDialogs.LastOrDefault();
            _logger?.LogInformation("Closed dialog {Dialog}", dialog.GetType().Name);
        }
    }
}
