using Avalonia;
using Renmeren.Modpack.Desktop.Services;

namespace Renmeren.Modpack.Desktop;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        InstallerLog.Initialize();
        // A newer installer started by the self-update carries the hand-off that it acknowledges
        // once its window is shown.
        InstallerSelfUpdate.Incoming = InstallerUpdateHandoff.Parse(args);
        if (OperatingSystem.IsWindows())
        {
            InstanceGuard.Current = InstanceGuard.Acquire(InstallerSelfUpdate.Incoming is not null);
            // Another installer is already open; it has been asked to come to the front.
            if (InstanceGuard.Current is null) return 0;
        }
        try
        {
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            InstanceGuard.Current?.Dispose();
        }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
