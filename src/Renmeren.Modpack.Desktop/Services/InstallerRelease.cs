using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Threading;
using Renmeren.Modpack.Core;

namespace Renmeren.Modpack.Desktop.Services;

/// <summary>Опис нової збірки інсталятора з маніфесту оновлення.</summary>
internal sealed record InstallerRelease(string Version, string Url, string Sha256, long Size);

/// <summary>Читає маніфест, завантажує та перевіряє нову збірку інсталятора.</summary>
internal sealed class InstallerReleaseClient(HttpClient http)
{
    internal async Task<InstallerRelease> FetchAsync(Uri manifest, CancellationToken ct)
    {
        var release = await http.GetFromJsonAsync<InstallerRelease>(manifest, JsonSerializerOptions.Web, ct)
            ?? throw new InvalidDataException("Маніфест оновлення порожній.");
        if (!Uri.TryCreate(release.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps
            || release.Sha256 is not { Length: 64 } || release.Size <= 0)
            throw new InvalidDataException("Маніфест оновлення некоректний.");
        return release;
    }

    /// <summary>Missing parts count as zero, so "1.2" and "1.2.0.0" are the same version.</summary>
    internal static Version ParseVersion(string? value)
    {
        var version = Version.Parse(value ?? throw new InvalidDataException("Версію не вказано."));
        return new Version(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
    }

    /// <summary>Завантажує збірку в тимчасову папку і повертає шлях до перевіреного файла.</summary>
    internal async Task<string> PrepareAsync(InstallerRelease release, string? currentPath, CancellationToken ct)
    {
        var directory = Path.Combine(Path.GetTempPath(), "RenmerenModpack", "update-" + ParseVersion(release.Version));
        var staged = Path.Combine(directory, Path.GetFileName(currentPath) is { Length: > 0 } name ? name : "RenmerenModpack.exe");
        if (await MatchesAsync(staged, release, ct)) return staged;
        DiskSpace.Require(Path.GetTempPath(), checked(release.Size + DiskSpace.InstallerReserve), StoragePurpose.InstallerUpdate);
        Directory.CreateDirectory(directory);
        var partial = staged + ".part";
        try
        {
            using (var response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                await using var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
                await response.Content.CopyToAsync(output, ct);
            }
            if (!await MatchesAsync(partial, release, ct)) throw new IOException("Завантажене оновлення не пройшло перевірку.");
            File.Move(partial, staged, true);
            return staged;
        }
        finally
        {
            if (File.Exists(partial)) File.Delete(partial);
        }
    }

    internal static async Task<bool> MatchesAsync(string path, InstallerRelease release, CancellationToken ct)
    {
        if (!File.Exists(path) || new FileInfo(path).Length != release.Size) return false;
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>Передача керування від старого інсталятора до нового після самооновлення.</summary>
internal sealed class InstallerUpdateHandoff(string token, int parentPid)
{
    internal static IReadOnlyList<string> BuildArguments(string token) =>
        ["--handoff", token, "--parent-pid", Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture)];

    /// <summary>Null unless the arguments carry a complete hand-off.</summary>
    internal static InstallerUpdateHandoff? Parse(string[] args)
    {
        var token = Value(args, "--handoff");
        return token is { Length: > 0 } && int.TryParse(Value(args, "--parent-pid"), out var pid)
            ? new InstallerUpdateHandoff(token, pid) : null;
    }

    private static string? Value(string[] args, string name) =>
        Array.IndexOf(args, name) is var index and >= 0 && index + 1 < args.Length ? args[index + 1] : null;

    /// <summary>Tells the previous installer that this one is ready, waits for it to close and removes older staged builds.</summary>
    internal async Task AcknowledgeReadyAndCleanupAsync()
    {
        InstanceGuard.SignalHandoff(token);
        try
        {
            using var parent = Process.GetProcessById(parentPid);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await parent.WaitForExitAsync(timeout.Token);
        }
        catch (ArgumentException)
        {
            // The previous installer has already exited.
        }
        var own = Path.GetDirectoryName(Environment.ProcessPath);
        var staging = Path.Combine(Path.GetTempPath(), "RenmerenModpack");
        if (!Directory.Exists(staging)) return;
        foreach (var directory in Directory.EnumerateDirectories(staging, "update-*"))
            if (!string.Equals(directory, own, StringComparison.OrdinalIgnoreCase))
                Directory.Delete(directory, true);
    }
}

/// <summary>
/// Один запущений інсталятор на сеанс Windows. Другий запуск просить перший вийти на передній план;
/// передача керування чекає на сигнал готовності нового процесу.
/// </summary>
internal sealed class InstanceGuard : IDisposable
{
    private const string Prefix = @"Local\Renmeren.Modpack.";
    private readonly EventWaitHandle _instance;
    private readonly EventWaitHandle _activate;
    private readonly RegisteredWaitHandle _activation;
    private EventWaitHandle? _handoff;
    private Window? _window;

    internal static InstanceGuard? Current { get; set; }

    private InstanceGuard(EventWaitHandle instance)
    {
        _instance = instance;
        _activate = new EventWaitHandle(false, EventResetMode.AutoReset, Prefix + "Activate");
        _activation = ThreadPool.RegisterWaitForSingleObject(_activate, (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (_window is null) return;
            if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
            _window.Activate();
        }), null, Timeout.Infinite, false);
    }

    /// <summary>Null when another installer runs and no hand-off is incoming; that one is activated.</summary>
    internal static InstanceGuard? Acquire(bool handoffIncoming)
    {
        var instance = new EventWaitHandle(false, EventResetMode.ManualReset, Prefix + "Instance", out var createdNew);
        if (createdNew || handoffIncoming) return new InstanceGuard(instance);
        instance.Dispose();
        if (EventWaitHandle.TryOpenExisting(Prefix + "Activate", out var activate))
            using (activate) activate.Set();
        return null;
    }

    /// <summary>The window that a second start brings to the front.</summary>
    internal void Attach(Window window) => _window = window;

    /// <summary>Creates the ready signal that the started process sets; its token goes after --handoff.</summary>
    internal string PrepareHandoff()
    {
        var token = Guid.NewGuid().ToString("N");
        _handoff?.Dispose();
        _handoff = new EventWaitHandle(false, EventResetMode.ManualReset, Prefix + "Ready." + token);
        return token;
    }

    internal bool WaitHandoff(int milliseconds) => _handoff?.WaitOne(milliseconds) == true;

    /// <summary>Drops a hand-off whose process was stopped; this installer keeps running as the owner.</summary>
    internal bool RecoverInstallerHandoff()
    {
        _handoff?.Dispose();
        _handoff = null;
        return !_instance.SafeWaitHandle.IsClosed;
    }

    internal static void SignalHandoff(string token)
    {
        if (EventWaitHandle.TryOpenExisting(Prefix + "Ready." + token, out var ready))
            using (ready) ready.Set();
    }

    public void Dispose()
    {
        _activation.Unregister(null);
        _activate.Dispose();
        _handoff?.Dispose();
        _instance.Dispose();
    }
}
