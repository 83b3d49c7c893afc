/*
 * Prepares and applies an on-demand mod update in two calls that share state only through the
 * returned PreparedUpdateJob. PrepareAsync inspects the game and replays recovery if an install
 * journal is present. It then scans installed updates, records a SHA-256 for every installed path
 * and downloads the packages. ApplyAsync must come after it: it re-inspects the game and refuses
 * to continue if a journal now exists or if the scan signature or any recorded hash has changed.
 * Only then does it install, verify and complete the receipt.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Renmeren.Modpack.Core;

#pragma warning disable CA1510, CA1849
public sealed record TransferProgress(string ModKey, string Phase, long Bytes, long? TotalBytes, string Status);
public sealed record PreparedPackage(
    CatalogMod Mod,
    string Path,
    string Filename,
    long Size);
/// <summary>
/// ApplyAsync compares Signature and OriginalHashes against the disk to detect any change made
/// between preparation and installation.
/// </summary>
public sealed record PreparedUpdateJob(
    GameInstallation Game,
    CatalogDocument Catalog,
    InstalledUpdateScan Scan,
    IReadOnlyList<PreparedPackage> Packages,
    string Signature,
    IReadOnlyDictionary<string, string> OriginalHashes);
public sealed class OnDemandUpdate
{
    private readonly SelectionStore _store;
    private readonly PackageTransfer _transfer;
    public OnDemandUpdate(SelectionStore store, PackageTransfer transfer)
    {
        _store = store;
        _transfer = transfer;
    }

    /// <summary>
    /// A null expectedPatch skips the patch-folder check; recovery runs before scanning so the scan
    /// sees the settled install rather than a half-finished one.
    /// </summary>
    public async Task<PreparedUpdateJob> PrepareAsync(string root, string? expectedPatch, CatalogDocument catalog, IProgress<TransferProgress> progress, CancellationToken ct)
    {
        var game = GameInstallationService.Inspect(root, true);
        RequirePatch(game, expectedPatch);
        if (File.Exists(Path.Combine(game.PatchPath, InstallRecovery.JournalFilename)))
        {
            GameInstallationService.CheckNotRunning(game);
            await InstallRecovery.RecoverAsync(game, _store, ct).ConfigureAwait(false);
        }
        var scan = await ScanAsync(game, catalog, ct).ConfigureAwait(false);
        var mods = Mods(catalog, scan);
        _transfer.ValidateReinstallDestination(mods, game.PatchPath, scan.Updates);
        // Keys are case-insensitive, so Add throws if two updates list the same path, even with
        // different casing.
        var originals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Hashes are taken before the download so that edits made while downloading are caught by
        // ApplyAsync.
        foreach (var path in scan.Updates.SelectMany(item => item.InstalledPaths))
            originals.Add(path, await HashAsync(path, ct).ConfigureAwait(false));
        var packages = await _transfer.DownloadAsync(mods, progress, ct).ConfigureAwait(false);
        return new PreparedUpdateJob(game, catalog, scan, packages, Signature(scan), originals);
    }

    public async Task ApplyAsync(PreparedUpdateJob job, IProgress<TransferProgress> progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // With no packages it returns before inspecting the game or running any check.
        if (job.Packages.Count == 0) return;
        var game = GameInstallationService.Inspect(job.Game.RootPath, true);
        RequirePatch(game, job.Game.PatchPath);
        GameInstallationService.CheckNotRunning(game);
        // Apply does not replay recovery itself; a journal found here means the state differs from
        // what was prepared, so the user must rerun.
        if (File.Exists(Path.Combine(game.PatchPath, InstallRecovery.JournalFilename))) throw new IOException("Стан встановлення змінився. Запустіть оновлення повторно.");
        if (Signature(await ScanAsync(game, job.Catalog, ct).ConfigureAwait(false)) != job.Signature)
            throw new IOException("Установлені моди змінилися. Запустіть перевірку повторно.");
        // Each recorded file is rehashed and compared ordinally, which works because HashAsync
        // always yields uppercase hex.
        foreach (var original in job.OriginalHashes)
            if (!string.Equals(original.Value, await HashAsync(original.Key, ct).ConfigureAwait(false), StringComparison.Ordinal))
                throw new IOException("Установлені файли змінилися під час завантаження. Запустіть перевірку повторно.");
        await TargetFolderValidator.ValidateAsync(game.PatchPath, ct).ConfigureAwait(false);
        // The running check is repeated after the asynchronous folder validation, just before
        // files are written.
        GameInstallationService.CheckNotRunning(game);
        await _transfer.InstallReinstallAsync(job.Packages, game.PatchPath, job.Scan.Updates, progress, ct, InstallReceiptMode.Update).ConfigureAwait(false);
        await _transfer.VerifyInstalledAsync(job.Packages, game.PatchPath, progress, ct).ConfigureAwait(false);
        await InstallRecovery.CompleteReceiptAsync(game, _store, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// For each scanned update, takes the catalog mod with the same ModKey; if none exists, it
    /// builds an active "dependency" entry from the package. In both cases Package is replaced with
    /// the scanned one.
    /// </summary>
    public static IReadOnlyList<CatalogMod> Mods(CatalogDocument catalog, InstalledUpdateScan scan) => [.. scan.Updates.Select(item => (catalog.Mods.FirstOrDefault(mod => mod.ModKey == item.Package.ModKey) ?? new CatalogMod { ModKey = item.Package.ModKey, Name = item.Package.Name, Role = "dependency", Availability = "active" }) with { Package = item.Package })];
    private static async Task<InstalledUpdateScan> ScanAsync(GameInstallation game, CatalogDocument catalog, CancellationToken ct)
    {
        var scan = await InstalledUpdate.ScanAsync(game.PatchPath, catalog.Packages, ct).ConfigureAwait(false);
        // Any scan warning aborts the update rather than proceeding on a partial view.
        if (scan.Warnings.Count != 0) throw new IOException("Не вдалося безпечно перевірити встановлені моди. Скористайтеся інсталятором модпака.");
        return scan;
    }

    /// <summary>
    /// Sorting mods by ModKey and paths case-insensitively makes the same installed set serialize
    /// identically regardless of enumeration order.
    /// </summary>
    private static string Signature(InstalledUpdateScan scan) => JsonSerializer.Serialize(scan.Updates
        .OrderBy(item => item.Package.ModKey, StringComparer.Ordinal)
        .Select(item => new
        {
            item.Package,
            Paths = item.InstalledPaths.Order(StringComparer.OrdinalIgnoreCase).ToArray(),
        }));

    private static void RequirePatch(GameInstallation game, string? expected)
    {
        // Paths are compared after full-path normalization, case-insensitively.
        if (expected is not null && !SamePath(game.PatchPath, expected))
            throw new IOException("Папка поточного патча змінилася. Запустіть оновлення повторно.");
    }
    private static bool SamePath(string a, string b) => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Returns the SHA-256 as 64 uppercase hex characters; FileShare.Read lets other readers in
    /// while hashing but blocks writers.
    /// </summary>
    internal static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        GamePathSafety.EnsureNoReparseAncestors(path);
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan | FileOptions.Asynchronous);
        await using var _ = stream.ConfigureAwait(false);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(hash);
    }
}
#pragma warning restore CA1510, CA1849
