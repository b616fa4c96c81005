/*
 * Builds the Avalonia application and starts it either on the Linux DRM framebuffer or with a
 * classic desktop lifetime.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.LinuxFramebuffer;
using Avalonia.X11;

namespace Solsarel.M50.Desktop;

sealed class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        var builder = BuildAvaloniaApp();
        // --drm may appear anywhere among the arguments, and the full list is still passed on.
        if (args.Contains("--drm"))
        {
            builder.StartLinuxDrm(args: args);
        }
        else
        {
            builder.StartWithClassicDesktopLifetime(args);
        }
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        // Default to EGL unless M50_X11_RENDERING_MODE selects GLX.
        var rendering = Environment.GetEnvironmentVariable("M50_X11_RENDERING_MODE") switch
        {
            null or "" or "egl" => X11RenderingMode.Egl,
            "glx" => X11RenderingMode.Glx,
            var other => throw new ArgumentException(
                $"Unsupported M50_X11_RENDERING_MODE '{other}'; use egl or glx.")
        };

        // Only the selected mode goes into the X11 options; an unrecognized environment value has
        // already thrown before any lifetime starts.
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new X11PlatformOptions
            {
                RenderingMode = [rendering],
            })
            .WithInterFont()
            .LogToTrace();
    }
}
