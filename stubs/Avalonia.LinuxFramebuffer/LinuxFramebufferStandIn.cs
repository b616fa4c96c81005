// STAND-IN for Avalonia.LinuxFramebuffer (the DRM/framebuffer platform that the M50 panel runs on with --drm).
// That package is not served here and this machine has no DRM device. This stand-in gives Program.cs the one
// member it calls, StartLinuxDrm: it runs the app under a single-view lifetime, as the framebuffer platform
// does, and shows that single view full screen in an ordinary window of the platform Avalonia detected.
// Avalonia does not let user code implement ISingleViewApplicationLifetime directly, so the lifetime is a
// DispatchProxy that holds MainView.
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace Avalonia.LinuxFramebuffer;

public static class LinuxFramebufferStandIn
{
    public static int StartLinuxDrm(this AppBuilder builder, string[] args)
    {
        var lifetime = DispatchProxy.Create<ISingleViewApplicationLifetime, SingleViewLifetime>();
        builder.SetupWithLifetime(lifetime);

        var window = new Window { Content = lifetime.MainView, WindowState = WindowState.FullScreen };
        var closed = new CancellationTokenSource();
        window.Closed += (_, _) => closed.Cancel();
        window.Show();
        Dispatcher.UIThread.MainLoop(closed.Token);
        return 0;
    }

    public class SingleViewLifetime : DispatchProxy
    {
        Control? _mainView;

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            if (targetMethod?.Name == "set_MainView")
                _mainView = (Control?)args![0];
            return targetMethod?.Name == "get_MainView" ? _mainView : null;
        }
    }
}
