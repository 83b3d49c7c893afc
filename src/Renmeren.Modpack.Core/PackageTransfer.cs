/*
 * Moves catalog packages from the network into the modpack's download cache, and from there into a
 * patch folder. DownloadAsync fetches each package with up to three attempts and checks size and
 * SHA-256 before the file replaces its cache entry. It returns prepared packages, which
 * InstallReinstallAsync copies beside their destinations, checks again and swaps in under an
 * InstallRecovery journal. VerifyInstalledAsync re-reads the installed files afterwards, and the
 * Validate methods let callers check destinations before anything is written. One HttpClient with
 * no timeout serves every download until Dispose releases it.
 */
using System.Text.Json;

namespace Renmeren.Modpack.Core;

/// <summary>Завантажує пакети в кеш модпака, встановлює їх у папку патча з журналом відновлення та перевіряє.</summary>
public sealed class PackageTransfer(SelectionStore store) : IDisposable
{
    /// <summary>
    /// Used by both download retries and installed-file checks: with 3, a failing step is tried
    /// three times, waiting 1 s and then 2 s between tries.
    /// </summary>
    private const int Attempts = 3;
    /// <summary>
    /// With no client timeout, a long download is limited only by the cancellation token passed to
    /// each call.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Returns one PreparedPackage per mod, in input order, pointing at the checked cache file. The
    /// first mod that has no usable package, or for which CachePath gives null, stops the whole
    /// batch.
    /// </summary>
    public async Task<IReadOnlyList<PreparedPackage>> DownloadAsync(IReadOnlyList<CatalogMod> mods,
        IProgress<TransferProgress> progress, CancellationToken ct)
    {
        var prepared = new List<PreparedPackage>(mods.Count);
        foreach (var mod in mods)
        {
            ct.ThrowIfCancellationRequested();
            var package = RequirePackage(mod);
            var cache = InstallationPlanner.CachePath(store, package)
                ?? throw new InvalidDataException("Пакет мода можна завантажувати лише через HTTPS.");
            var sidecar = Path.ChangeExtension(cache, ".json");
            // A cached file is reused only with its sidecar and only after a fresh hash check.
            if (!File.Exists(sidecar) || !await InstallationPlanner.MatchesAsync(cache, package.Sha256, package.Size, true, ct).ConfigureAwait(false))
            {
                // The loop ends only by the break on success or by an exception. The filter lets
                // the third failure, a cancellation, a MaintenanceException or any other exception
                // type escape.
                for (var attempt = 1; ; attempt++)
                {
                    try
                    {
                        await FetchAsync(mod.ModKey, package, cache, progress, ct).ConfigureAwait(false);
                        break;
                    }
                    catch (Exception error) when (attempt < Attempts && !ct.IsCancellationRequested
                        && error is (HttpRequestException or IOException or InvalidDataException) and not MaintenanceException)
                    {
                        // Progress goes back to 0 so the restart is visible; after the first
                        // failure it reads "retry 2/3".
                        progress.Report(new TransferProgress(mod.ModKey, "download", 0, package.Size, $"retry {attempt + 1}/{Attempts}"));
                        await Task.Delay(TimeSpan.FromSeconds(attempt), ct).ConfigureAwait(false);
                    }
                }
                // The sidecar is written only after a fetch whose file passed the check, so on a
                // later run its presence allows the cache file to be reused after a fresh hash.
                await File.WriteAllTextAsync(sidecar, JsonSerializer.Serialize(package, JsonSerializerOptions.Web), ct).ConfigureAwait(false);
            }
            // The length is read from disk because the catalog Size can be null.
            var size = new FileInfo(cache).Length;
            progress.Report(new TransferProgress(mod.ModKey, "download", size, size, "downloaded"));
            prepared.Add(new PreparedPackage(mod, cache, package.Filename, size));
        }
        return prepared;
    }

    /// <summary>
    /// Writes to cache + ".part" and moves it over the cache file only after verification, so a
    /// cut-off or corrupt download never replaces a cache entry. The finally block deletes the
    /// partial file on every failure path.
    /// </summary>
    private async Task FetchAsync(string modKey, CatalogPackage package, string cache,
        IProgress<TransferProgress> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
        InstallationPlanner.EnsureSafePath(cache);
        var partial = cache + ".part";
        long bytes = 0;
        try
        {
            // Headers-read mode streams the body to disk instead of buffering the whole package in
            // memory.
            using (var response = await _http.GetAsync(package.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                CatalogClient.EnsureAvailable(response);
                response.EnsureSuccessStatusCode();
                // The catalog size is preferred as the progress total, and Content-Length is used
                // only when the catalog has none; both can be null.
                var total = package.Size ?? response.Content.Headers.ContentLength;
                await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await using var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
                var buffer = new byte[81920];
                // With a catalog size of 100000, a stream that reaches 100001 bytes fails at the
                // chunk that crosses the limit, before that chunk is written.
                for (int read; (read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0;)
                {
                    bytes += read;
                    // A server that sends more than the catalog size is cut off rather than filling the disk.
                    if (package.Size is { } limit && bytes > limit) throw new InvalidDataException("Розмір пакета перевищує очікуваний.");
                    await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    progress.Report(new TransferProgress(modKey, "download", bytes, total, "downloading"));
                }
            }
            // This runs after the response block ends, so the output stream is already closed
            // before the partial file is hashed.
            progress.Report(new TransferProgress(modKey, "download", bytes, package.Size, "verifying"));
            if (!await InstallationPlanner.MatchesAsync(partial, package.Sha256, package.Size, true, ct).ConfigureAwait(false))
                throw new InvalidDataException("Завантажений пакет не пройшов перевірку розміру та SHA-256.");
            // Overwrites any stale cache file that failed the earlier check.
            File.Move(partial, cache, true);
        }
        finally
        {
            // After a successful move the partial file no longer exists, so this cleans up only
            // after a failure or cancellation.
            if (File.Exists(partial)) File.Delete(partial);
        }
    }

    /// <summary>
    /// Throws on the first problem instead of returning a result; it writes nothing.
    /// </summary>
    public void ValidateDestination(IReadOnlyList<CatalogMod> plan, string target, bool allowExistingPackages) =>
        CheckDestination(plan, target, allowExistingPackages);

    /// <summary>Checks the plan's destinations and returns the safe full path of the target.</summary>
    private static string CheckDestination(IReadOnlyList<CatalogMod> plan, string target, bool allowExistingPackages)
    {
        // Rejects duplicate file names case-insensitively, so "A.wotmod" and "a.wotmod" in one
        // plan collide. It also rejects a folder at a destination and, unless
        // allowExistingPackages is set, a file already there.
        var root = RequireTarget(target);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var mod in plan)
        {
            var package = RequirePackage(mod);
            if (!names.Add(package.Filename)) throw new InvalidDataException("Два моди мають однакове ім’я файла.");
            var destination = Path.Combine(root, package.Filename);
            if (Directory.Exists(destination)) throw new IOException($"Шлях {package.Filename} у папці патча зайнятий папкою.");
            if (!allowExistingPackages && File.Exists(destination))
                throw new IOException($"У папці патча вже є файл {package.Filename}.");
        }
        return root;
    }

    public void ValidateReinstallDestination(IReadOnlyList<CatalogMod> plan, string target,
        IReadOnlyList<InstalledUpdateItem> replacements)
    {
        // Existing destination files are allowed because a reinstall replaces them, but each
        // listed installed path must still pass RequireReplaceable.
        var root = CheckDestination(plan, target, true);
        foreach (var path in replacements.SelectMany(item => item.InstalledPaths))
            RequireReplaceable(root, path);
    }

    /// <summary>
    /// Stages every file, opens the recovery journal, backs up the replaced files and any file at a
    /// destination, moves the new files in and commits. With InstallReceiptMode.None the journal is
    /// completed here; otherwise CompleteReceiptAsync finishes it. A failure before commit rolls back.
    /// </summary>
    public async Task InstallReinstallAsync(IReadOnlyList<PreparedPackage> packages, string target,
        IReadOnlyList<InstalledUpdateItem> replacements, IProgress<TransferProgress> progress, CancellationToken ct,
        InstallReceiptMode mode)
    {
        var root = RequireTarget(target);
        var staged = new List<(PreparedPackage Package, string Destination, string Staged)>();
        InstallRecovery.ReplacementJournal? journal = null;
        var committed = false;
        try
        {
            foreach (var package in packages)
            {
                ct.ThrowIfCancellationRequested();
                var expected = RequirePackage(package.Mod);
                // Staged copies get random .tmp names in the patch folder itself, so the later
                // moves stay within one folder.
                var path = Path.Combine(root, ".renmeren-update-" + Guid.NewGuid().ToString("N") + ".tmp");
                // The staged path is recorded before the copy starts, so the catch block can
                // delete a half-written file.
                staged.Add((package, Path.Combine(root, package.Filename), path));
                progress.Report(new TransferProgress(package.Mod.ModKey, "install", 0, package.Size, "copying"));
                // CreateNew fails instead of overwriting if the random name exists. WriteThrough
                // plus the explicit flush put the bytes on disk before the hash check.
                await using (var input = new FileStream(package.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
                await using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                    81920, FileOptions.WriteThrough | FileOptions.Asynchronous))
                {
                    await input.CopyToAsync(output, ct).ConfigureAwait(false);
                    output.Flush(flushToDisk: true);
                }
                // Every staged copy is hashed against the catalog SHA-256 before any installed
                // file is touched.
                if (!await InstallationPlanner.MatchesAsync(path, expected.Sha256, package.Size, true, ct).ConfigureAwait(false))
                    throw new IOException($"Підготовлений файл {package.Filename} не пройшов перевірку.");
            }
            // The files to move aside are the listed replacements plus any file already at a new
            // destination. They are deduplicated case-insensitively, so a replacement that is also
            // a destination is backed up once, and each is paired with a random backup name.
            var olds = replacements.SelectMany(item => item.InstalledPaths)
                .Select(path => RequireReplaceable(root, path))
                .Concat(staged.Select(item => item.Destination).Where(File.Exists))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(path => (Original: path, Backup: Path.Combine(root, ".renmeren-old-" + Guid.NewGuid().ToString("N") + ".tmp")))
                .ToArray();
            ct.ThrowIfCancellationRequested();
            // The journal is begun before the first move, so a failure during the moves can be
            // undone from it.
            journal = InstallRecovery.Begin(root, olds, staged.Select(item => (item.Destination, item.Staged)), mode);
            // Every original is moved aside before any new file goes in, and overwrite is false,
            // so a move fails instead of overwriting a file.
            foreach (var old in olds) File.Move(old.Original, old.Backup, false);
            foreach (var item in staged) File.Move(item.Staged, item.Destination, false);
            // The committed flag is set only after MarkCommitted returns, so an exception from it
            // still triggers the rollback.
            InstallRecovery.MarkCommitted(journal);
            committed = true;
        }
        catch when (!committed)
        {
            // Rolls back whatever the journal recorded; staged copies made before it are removed here.
            if (journal is not null) InstallRecovery.Recover(root);
            foreach (var item in staged)
                if (File.Exists(item.Staged)) File.Delete(item.Staged);
            throw;
        }
        if (mode == InstallReceiptMode.None) InstallRecovery.Recover(root);
        foreach (var item in staged)
            progress.Report(new TransferProgress(item.Package.Mod.ModKey, "install", item.Package.Size, item.Package.Size, "installed"));
    }

    /// <summary>
    /// Checks each file in order and throws for the first failure found: missing or a reparse
    /// point, wrong size, unreadable after three tries, or a hash mismatch.
    /// </summary>
    public async Task VerifyInstalledAsync(IReadOnlyList<PreparedPackage> packages, string target,
        IProgress<TransferProgress> progress, CancellationToken ct)
    {
        var root = RequireTarget(target);
        foreach (var package in packages)
        {
            ct.ThrowIfCancellationRequested();
            var key = package.Mod.ModKey;
            progress.Report(new TransferProgress(key, "verify-installed", 0, package.Size, "checking"));
            var path = Path.Combine(root, package.Filename);
            var info = new FileInfo(path);
            if (!info.Exists || GamePathSafety.IsReparsePoint(path))
                throw new InstalledFileVerificationException(key, package.Filename, InstalledFileFailure.Missing);
            // Size is compared before hashing, so a truncated file fails without being read.
            if (info.Length != package.Size)
                throw new InstalledFileVerificationException(key, package.Filename, InstalledFileFailure.SizeMismatch);
            bool matches;
            // A file that can't be read yet (held by another program) is read again before it counts as unreadable.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    matches = await InstallationPlanner.MatchesAsync(path, package.Mod.Package?.Sha256, package.Size, true, ct).ConfigureAwait(false);
                    break;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    // The third I/O failure becomes Unreadable; the earlier ones wait 1 s, then 2
                    // s.
                    if (attempt == Attempts) throw new InstalledFileVerificationException(key, package.Filename, InstalledFileFailure.Unreadable);
                    progress.Report(new TransferProgress(key, "verify-installed", 0, package.Size, $"check-retry {attempt + 1}/{Attempts}"));
                    await Task.Delay(TimeSpan.FromSeconds(attempt), ct).ConfigureAwait(false);
                }
            }
            if (!matches) throw new InstalledFileVerificationException(key, package.Filename, InstalledFileFailure.HashMismatch);
            progress.Report(new TransferProgress(key, "verify-installed", package.Size, package.Size, "checked"));
        }
    }

    /// <summary>
    /// Passes the target straight to InstallRecovery; RequireTarget is not applied here.
    /// </summary>
    public Task RepairCommittedAsync(IReadOnlyList<PreparedPackage> packages, string target,
        IProgress<TransferProgress> progress, CancellationToken ct) =>
        InstallRecovery.RepairCommittedAsync(target, packages, progress, ct);

    /// <summary>
    /// Throws for a mod with no package, a file name SafeName rejects or a hash IsSha rejects.
    /// Download, destination checks and install each call it per mod.
    /// </summary>
    private static CatalogPackage RequirePackage(CatalogMod mod)
    {
        var package = mod.Package ?? throw new InvalidDataException("Мод не містить файла для встановлення.");
        if (!InstallationPlanner.SafeName(package.Filename) || !InstallationPlanner.IsSha(package.Sha256))
            throw new InvalidDataException("Некоректний файл мода в каталозі.");
        return package;
    }

    private static string RequireTarget(string target)
    {
        if (string.IsNullOrWhiteSpace(target) || !Path.IsPathFullyQualified(target) || !Directory.Exists(target))
            throw new DirectoryNotFoundException("Папку патча не знайдено.");
        // Trailing separators are trimmed, so "...\1.2.0\" and "...\1.2.0" give the same root.
        // RequireReplaceable relies on this when it appends exactly one separator.
        var root = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        GamePathSafety.EnsureNoReparseAncestors(root);
        return root;
    }

    /// <summary>A replaced file must be a .wotmod inside the patch folder, reached without links.</summary>
    private static string RequireReplaceable(string root, string path)
    {
        var full = Path.GetFullPath(path);
        // The root-plus-separator prefix keeps a sibling such as "1.2.0-old" from passing as
        // inside "1.2.0", and it rejects the root itself.
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || !full.EndsWith(".wotmod", StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
            throw new IOException("Файл для заміни лежить поза папкою патча.");
        GamePathSafety.EnsureNoReparseAncestors(full);
        return full;
    }

    /// <summary>
    /// Disposes the shared HttpClient, after which this instance can no longer download.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
