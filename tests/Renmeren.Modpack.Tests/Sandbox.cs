/*
 * Sets up a throwaway test environment. Its parts are a temporary root folder, a copy of the
 * repository's stubs/data served by StubServer on an OS-chosen port, and a SelectionStore under
 * Root/appdata. StartAsync must run before anything that reads Data or Catalog, and DisposeAsync
 * stops the server before deleting the folder. Client writes a minimal game layout and returns
 * what GameInstallationService.Inspect reads from it. Publish edits the copied mods.json in place.
 * InstallAsync drives the core transfer steps directly, without the window.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Renmeren.Modpack.Core;
using Renmeren.Modpack.Stubs;

namespace Renmeren.Modpack.Tests;

/// <summary>A temporary folder with a copy of the stand-in server's data, the server on a free port,
/// an AppData root for the store and helpers to lay out game clients.</summary>
public sealed class Sandbox : IAsyncDisposable
{
    /// <summary>
    /// Resolved once per process from the test binaries' folder, so a missing solution file fails
    /// at type initialisation.
    /// </summary>
    public static readonly string Repository = FindRepository();
    /// <summary>
    /// Each instance gets a fresh temp folder, and every other path here lives under it.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("renmeren-").FullName;
    public string Data => Path.Combine(Root, "server");
    public SelectionStore Store { get; }
    public Uri Catalog { get; private set; } = null!;
    private WebApplication _server = null!;

    /// <summary>
    /// The store is created before StartAsync copies data, but it only needs the path.
    /// </summary>
    private Sandbox() => Store = new SelectionStore(Path.Combine(Root, "appdata"));

    public static async Task<Sandbox> StartAsync()
    {
        var sandbox = new Sandbox();
        // Tests mutate this copy (Publish, maintenance files), so the repository's own data stays
        // untouched.
        Copy(Path.Combine(Repository, "stubs", "data"), sandbox.Data);
        // Port 0 lets the OS choose a free port, so the real address is only known after start.
        sandbox._server = StubServer.Build(sandbox.Data, 0);
        await sandbox._server.StartAsync();
        var address = sandbox._server.Services.GetService(typeof(IServer)) is IServer server
            ? server.Features.Get<IServerAddressesFeature>()!.Addresses.First() : throw new InvalidOperationException();
        sandbox.Catalog = new Uri(new Uri(address.Replace("[::]", "127.0.0.1")), "/catalog.json");
        return sandbox;
    }

    /// <summary>Lays out a client: game_info.xml, the executable, mods/&lt;patch&gt; folders, replays and a log.</summary>
    public GameInstallation Client(string name = "client", params string[] patches)
    {
        var root = Path.Combine(Root, name);
        Directory.CreateDirectory(Path.Combine(root, "replays"));
        File.WriteAllText(Path.Combine(root, "game_info.xml"), "<protocol><game><client_type>SD</client_type></game></protocol>");
        File.WriteAllText(Path.Combine(root, "WorldOfTanks.exe"), "");
        File.WriteAllText(Path.Combine(root, "python.log"), "log");
        // 1500 zero bytes is the replay size the folder page reports as 1.5 КБ.
        File.WriteAllBytes(Path.Combine(root, "replays", "battle.mtreplay"), new byte[1500]);
        // With no patches given, a single mods/1.27.0 folder is created.
        foreach (var patch in patches.DefaultIfEmpty("1.27.0")) Directory.CreateDirectory(Path.Combine(root, "mods", patch));
        return GameInstallationService.Inspect(root);
    }

    /// <summary>Publishes a new release of a mod: a new package file and its entry in mods.json.</summary>
    public void Publish(string modKey, string version)
    {
        // The name follows the modKey_version pattern, for example soltevex.minimap_2.2.0.wotmod.
        var file = $"{modKey}_{version}.wotmod";
        File.WriteAllText(Path.Combine(Data, "files", file), $"{modKey} {version}\n");
        var mods = JsonNode.Parse(File.ReadAllText(Path.Combine(Data, "mods.json")))!;
        // Single throws unless exactly one entry carries this modKey.
        var mod = mods["mods"]!.AsArray().Single(m => (string)m!["modKey"]! == modKey)!;
        mod["file"] = file;
        mod["version"] = version;
        File.WriteAllText(Path.Combine(Data, "mods.json"), mods.ToJsonString());
    }

    /// <summary>Downloads, installs and verifies the selection as the window does, then records the receipt.</summary>
    public async Task<IReadOnlyList<PreparedPackage>> InstallAsync(GameInstallation game, params string[] selected)
    {
        // The steps run in this order: fetch, resolve, validate, download, install, verify,
        // receipt. No cancellation token is passed at any step.
        var catalog = await new CatalogClient(Catalog).FetchAsync();
        var plan = DependencyResolver.ResolveForInstaller(catalog, selected);
        using var transfer = new PackageTransfer(Store);
        // Validation precedes the download, so a bad destination fails before any transfer.
        transfer.ValidateDestination(plan, game.PatchPath, false);
        var packages = await transfer.DownloadAsync(plan, new Progress(), default);
        await transfer.InstallReinstallAsync(packages, game.PatchPath, [], new Progress(), default, InstallReceiptMode.Full);
        await transfer.VerifyInstalledAsync(packages, game.PatchPath, new Progress(), default);
        // The receipt is written only after verification has passed.
        await InstallRecovery.CompleteReceiptAsync(game, Store);
        return packages;
    }

    /// <summary>
    /// Ordinal sorting gives tests a fixed order to compare against literal arrays.
    /// </summary>
    public static string[] Files(string folder) =>
        [.. Directory.EnumerateFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal)!];

    public async ValueTask DisposeAsync()
    {
        await _server.DisposeAsync();
        // A folder still locked by a file handle is left behind rather than failing the test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    private static void Copy(string from, string to)
    {
        // Walks recursively and recreates each file's relative path under the target.
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    private static string FindRepository()
    {
        // Climbs from AppContext.BaseDirectory towards the drive root, stopping at the first
        // folder holding the solution file.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "Renmeren.Modpack.sln"))) return dir.FullName;
        throw new DirectoryNotFoundException("Repository root not found.");
    }
}

/// <summary>Collects progress synchronously, unlike Progress&lt;T&gt;, which posts.</summary>
public sealed class Progress : IProgress<TransferProgress>
{
    public List<TransferProgress> Reports { get; } = [];
    /// <summary>
    /// Transfers may report from other threads, and List is not thread-safe.
    /// </summary>
    public void Report(TransferProgress value) { lock (Reports) Reports.Add(value); }
}
