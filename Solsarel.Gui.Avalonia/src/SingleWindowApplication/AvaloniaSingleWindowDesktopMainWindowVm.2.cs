/*
 * Wraps the shared single-window main window VM for the desktop window; the CommunityToolkit
 * generator turns both fields into change-notifying properties, and the window starts in full
 * screen.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using Solsarel.Core;

namespace Solsarel.Gui.Avalonia.SingleWindowApplication;

public partial class AvaloniaSingleWindowDesktopMainWindowVm : ViewModelBase
{
  public AvaloniaSingleWindowDesktopMainWindowVm(SingleWindowApplicationMainWindowVm singleWindowApplicationMainWindowVm)
  {
    SingleWindowApplicationMainWindowVm = singleWindowApplicationMainWindowVm;
  }

  [ObservableProperty] private ViewModelBase _singleWindowApplicationMainWindowVm = null!;
  [ObservableProperty] private WindowState _windowState = WindowState.FullScreen;
}
