/*
 * Deletes the chosen categories of World of Tanks mod data, logs and replays in two phases.
 * Prepare inspects the client again, checks that the patch folder is unchanged and that no
 * blocking client is running, then gathers target directories and log files into a
 * CleanupPreparation. ExecuteAsync(preparation) repeats those checks against the stored plan,
 * deletes the listed logs first and then empties each listed tree. Execution does not rescan for
 * new patch folders or logs. The static helpers build an instance bound to the real AppData
 * folder, while the constructor accepts another root.
 */
using System.Linq;

namespace Renmeren.Modpack.Core;

/// <summary>Точкове очищення ресурсів гри без зовнішніх інструментів.</summary>
public sealed class GameCleanup
{
    /// <summary>
    /// Full AppData root; both the AppData mods target and the private store path are built from
    /// it.
    /// </summary>
    private readonly string _appDataRoot;

    /// <param name="appDataRoot">Джерело для тестів; у застосунку завжди реальний AppData.</param>
    public GameCleanup(string? appDataRoot = null) => _appDataRoot = Path.GetFullPath(
        appDataRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));

    /// <summary>Перевіряє вибране очищення і повертає єдиний план, який потім виконається без нового сканування.</summary>
    public static CleanupPreparation Validate(GameInstallation installation, CleanupOptions options) =>
        new GameCleanup().Prepare(installation, options);

    /// <summary>Готує план і виконує його; скасування залишає тільки вже видалене.</summary>
    public static Task<CleanupResult> ExecuteAsync(GameInstallation installation, CleanupOptions options,
        CancellationToken cancellationToken = default) => Task.Run(() =>
            new GameCleanup().ExecuteValidatedAsync(installation,options,cancellationToken),cancellationToken);

    /// <summary>
    /// Returns only TotalBytes from a ReplayScanner pass and builds no cleanup plan.
    /// </summary>
    public static async Task<long> ScanReplayBytesAsync(GameInstallation installation, CancellationToken cancellationToken = default) =>
        (await new ReplayScanner().ScanAsync(installation, cancellationToken).ConfigureAwait(false)).TotalBytes;

    public CleanupPreparation Prepare(GameInstallation installation, CleanupOptions options)
    {
        ArgumentNullException.ThrowIfNull(installation);
        // Passing true means a missing mods folder or patch folder throws instead of coming back
        // as PatchError.
        var current = GameInstallationService.Inspect(installation.RootPath, true);
        // When the current patch is cleaned, any running client blocks, because the AppData mods
        // folder added below is shared by all clients.
        EnsureSamePatch(installation, current); GameInstallationService.CheckNotRunning(current, options.CurrentPatch);
        // The case-insensitive set collapses a folder that is reached twice under different
        // casing.
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (options.CurrentPatch) { targets.Add(current.PatchPath); targets.Add(Path.Combine(current.RootPath, "mods", "configs"));
            targets.Add(Path.Combine(_appDataRoot, "Wargaming.net", "WorldOfTanks", "mods")); }
        // Adds every patch-named subfolder of mods except the current patch folder. The comparison
        // is case-insensitive, so the current folder is never added in another casing.
        if (options.PreviousPatches) foreach (var path in Directory.EnumerateDirectories(Path.Combine(current.RootPath, "mods")))
            if (PatchDirectoryName.IsPatch(Path.GetFileName(path)) && !path.Equals(current.PatchPath, StringComparison.OrdinalIgnoreCase)) targets.Add(path);
        if (options.Replays) targets.Add(Path.Combine(current.RootPath, "replays"));
        // No target tree may overlap the private store. Logs are searched under the client root,
        // so for logs the root itself is checked.
        foreach (var target in targets) GamePathSafety.RejectOverlap(target, PrivateStorePath());
        if (options.Logs) GamePathSafety.RejectOverlap(current.RootPath, PrivateStorePath());

        // Only existing targets are checked for reparse points and nested clients. A missing
        // target stays in the plan and is skipped at execution.
        foreach (var target in targets.Where(Directory.Exists)) { GamePathSafety.EnsureNoReparseTree(target);
            GamePathSafety.RejectNestedGame(target); }
        // Log paths are fixed now. Execution deletes only these paths and never searches again.
        IReadOnlyList<string> logs = options.Logs ? GamePathSafety.FindLogs(current.RootPath) : [];
        // The trees are sorted so the plan lists them in a repeatable order.
        return new CleanupPreparation(current, options, targets.Order().ToArray(), logs);
    }

    /// <summary>
    /// Used by the static ExecuteAsync, so that path always plans and deletes in one pass on a
    /// thread-pool thread.
    /// </summary>
    private async Task<CleanupResult> ExecuteValidatedAsync(GameInstallation installation,CleanupOptions options,
        CancellationToken cancellationToken)
    {
        var preparation = Prepare(installation,options);
        return await ExecuteAsync(preparation,cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs synchronously and returns an already completed task. Cancellation is checked before
    /// each log and each tree, so a cancel keeps whatever was already removed.
    /// </summary>
    public Task<CleanupResult> ExecuteAsync(CleanupPreparation preparation, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(preparation); cancellationToken.ThrowIfCancellationRequested();
        var current = GameInstallationService.Inspect(preparation.Installation.RootPath, true);
        EnsureSamePatch(preparation.Installation, current);
        GameInstallationService.CheckNotRunning(current, preparation.Options.CurrentPatch);
        // The disk may have changed since the plan was made, so stored trees are checked again for
        // overlap, reparse points and nested clients before anything is deleted.
        foreach (var target in preparation.CleanupTreePaths) GamePathSafety.RejectOverlap(target, PrivateStorePath());
        if (preparation.Options.Logs) GamePathSafety.RejectOverlap(current.RootPath, PrivateStorePath());
        foreach (var target in preparation.CleanupTreePaths.Where(Directory.Exists)) { GamePathSafety.EnsureNoReparseTree(target);
            GamePathSafety.RejectNestedGame(target); }
        int files = 0, directories = 0;
        foreach (var path in preparation.LogPaths) { cancellationToken.ThrowIfCancellationRequested();
            // A log that has vanished or has become a reparse point is skipped and not counted.
            if (File.Exists(path) && !GamePathSafety.IsReparsePoint(path)) { GamePathSafety.EnsureNoReparseAncestors(path);
                File.Delete(path); files++; } }
        foreach (var target in preparation.CleanupTreePaths) { cancellationToken.ThrowIfCancellationRequested();
            // The counts from EmptyDirectory for each tree are added to the running totals.
            if (!Directory.Exists(target)) continue; var result = GamePathSafety.EmptyDirectory(target, cancellationToken);
            files += result.DeletedFiles; directories += result.DeletedDirectories; }
        return Task.FromResult(new CleanupResult(files, directories));
    }

    private string PrivateStorePath() => Path.Combine(_appDataRoot, "Wargaming.net", "Soltevex");

    /// <summary>
    /// Root and patch paths are compared case-insensitively and the version ordinally. Any
    /// difference throws and asks for a fresh check.
    /// </summary>
    private static void EnsureSamePatch(GameInstallation expected, GameInstallation actual)
    {
        if (!expected.RootPath.Equals(actual.RootPath, StringComparison.OrdinalIgnoreCase)
            || !expected.PatchPath.Equals(actual.PatchPath, StringComparison.OrdinalIgnoreCase)
            || !expected.PatchVersion.Equals(actual.PatchVersion, StringComparison.Ordinal))
            throw new GameInstallationException("Поточна папка патча змінилася. Перевірте гру ще раз перед очищенням.");
    }
}
