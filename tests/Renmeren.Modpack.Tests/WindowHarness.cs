using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Renmeren.Modpack.Core;
using Renmeren.Modpack.Desktop;
using Renmeren.Modpack.Desktop.Views;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Renmeren.Modpack.Tests.WindowHarness))]

namespace Renmeren.Modpack.Tests;

/// <summary>Opens the real MainWindow headless against a sandbox: the server stand-in through the
/// settings, the store under the sandbox's AppData, and clients registered where discovery looks.</summary>
public sealed class WindowHarness : IAsyncDisposable
{
    private static readonly string Apps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Wargaming.net", "GameCenter", "apps");
    private readonly List<string> _registrations = [];

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    private WindowHarness(Sandbox sandbox) => Sandbox = sandbox;

    public Sandbox Sandbox { get; }
    public MainWindow Window { get; private set; } = null!;

    public static async Task<WindowHarness> CreateAsync()
    {
        var sandbox = await Sandbox.StartAsync();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(sandbox.Root, "appdata")).FullName);
        Environment.SetEnvironmentVariable("RENMEREN_CATALOG_URL", sandbox.Catalog.AbsoluteUri);
        Environment.SetEnvironmentVariable("RENMEREN_TWITCH_STATUS_URL", new Uri(sandbox.Catalog, "/twitch-status.json").AbsoluteUri);
        return new WindowHarness(sandbox);
    }

    /// <summary>A stand-in client registered with the launcher data that discovery reads.</summary>
    public GameInstallation Register(string name, params string[] patches)
    {
        var game = Sandbox.Client(name, patches);
        var file = Path.Combine(Apps, Path.GetFileName(Sandbox.Root) + "-" + name);
        Directory.CreateDirectory(Apps);
        File.WriteAllText(file, game.RootPath);
        // The first client is the saved target, so clients registered on this machine by others
        // are listed but not chosen.
        if (_registrations.Count == 0) Task.Run(() => Sandbox.Store.SaveAsync([], game.RootPath)).GetAwaiter().GetResult();
        _registrations.Add(file);
        return game;
    }

    /// <summary>Shows the window and waits until the startup screen gives way to a page or stays on an outcome.</summary>
    public async Task OpenAsync(Func<bool>? ready = null)
    {
        Window = new MainWindow();
        Window.Show();
        await Until(ready ?? (() => Find<Grid>("PageHost").Children.Count > 0));
    }

    /// <summary>Opens the window, goes on to the mod list and starts the install of the recommended choice.</summary>
    public async Task StartInstallAsync()
    {
        await OpenAsync();
        Click(Button("Продовжити →"));
        await Until(() => Has<CheckBox>("SelectAllMods") && Button("Продовжити →").IsEnabled);
        Click(Button("Продовжити →"));
    }

    public T Find<T>(string name) where T : Control =>
        Window.GetLogicalDescendants().OfType<T>().FirstOrDefault(c => c.Name == name)
        ?? Window.FindControl<T>(name) ?? throw new InvalidOperationException($"{name} not found");

    public bool Has<T>(string name) where T : Control => Window.GetLogicalDescendants().OfType<T>().Any(c => c.Name == name && c.IsVisible);

    public Button Button(string text) => Window.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == text);

    public IEnumerable<string> Texts() => Window.GetLogicalDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text ?? "");

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    public static async Task Until(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            Dispatcher.UIThread.RunJobs();
            if (condition()) return;
            if (DateTime.UtcNow > end) throw new TimeoutException("The window did not reach the expected state.");
            await Task.Delay(20);
        }
    }

    public async ValueTask DisposeAsync()
    {
        Window?.Close();
        Dispatcher.UIThread.RunJobs();
        foreach (var file in _registrations) File.Delete(file);
        await Sandbox.DisposeAsync();
    }
}
