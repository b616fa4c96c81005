/*
 * View model for the desktop window. It holds the single-window application's main view model and
 * starts in full screen. Both values are observable properties generated by the toolkit.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using Solsarel.Core;

namespace Solsarel.Gui.Avalonia.SingleWindowApplication;

public partial class AvaloniaSingleWindowDesktopMainWindowVm : ViewModelBase
{
    [ObservableProperty] private ViewModelBase _singleWindowApplicationMainWindowVm = null!;
    [ObservableProperty] private WindowState _windowState = WindowState.FullScreen;

    public AvaloniaSingleWindowDesktopMainWindowVm(SingleWindowApplicationMainWindowVm singleWindowApplicationMainWindowVm)
    {
        SingleWindowApplicationMainWindowVm = singleWindowApplicationMainWindowVm;
    }
}
