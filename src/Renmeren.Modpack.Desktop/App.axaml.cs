/*
 * Sets up the Avalonia application by loading its XAML and installing the installer palette, then
 * creates the main window once the framework is ready, but only under a classic desktop lifetime.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Controls.Primitives;
using Renmeren.Modpack.Desktop.Views;
using Renmeren.Modpack.Desktop.Services;

namespace Renmeren.Modpack.Desktop;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // Runs after the XAML load, so the palette is applied to the application as the markup has
        // already set it up.
        InstallerPalette.Install(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Under any other lifetime no main window is assigned here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
