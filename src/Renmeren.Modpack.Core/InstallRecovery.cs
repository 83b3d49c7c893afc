/*
 * Keeps a JSON journal in a patch folder so that replacing .wotmod packages can be rolled back or
 * finished after an interruption. Begin hashes the outgoing originals and incoming staged files
 * into a pending journal, MarkCommitted flips it to committed, and Complete deletes it. Recover
 * reads a leftover journal, checks every file against its recorded SHA-256, and then restores
 * backups (pending) or deletes leftovers (committed). Version 3 committed journals go instead
 * through RecoverAsync and CompleteReceiptAsync, which record an uninstall receipt before cleanup.
 * RepairCommittedAsync re-places packages for such a journal, and every journal path is resolved
 * through WithinRoot.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Renmeren.Modpack.Core;

public static class InstallRecovery
{
    /// <summary>
    /// Journal name inside the patch root; its existence alone tells Recover there is work to do
    /// and makes Begin refuse to start.
    /// </summary>
    public const string JournalFilename = ".renmeren-install-recovery.json";

    /// <summary>
    /// Backup names are exactly 32 lowercase hex digits, the form Guid.ToString("N") produces, and
    /// ValidateJournal rejects any backup name that does not match.
    /// </summary>
    private static readonly Regex OldName = new(@"^\.renmeren-old-[0-9a-f]{32}\.tmp$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Staged names use the same form; Write also names its temporary journal this way.
    /// </summary>
    private static readonly Regex UpdateName = new(@"^\.renmeren-update-[0-9a-f]{32}\.tmp$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Compact JSON with default options, so property names keep their record spelling and are
    /// matched case-sensitively on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false
    };

    /// <summary>
    /// Carries only the validated full root, so MarkCommitted and Complete work on the same folder
    /// that Begin checked.
    /// </summary>
    internal sealed record ReplacementJournal(string Root);
    /// <summary>
    /// Version 0 falls back to SchemaVersion (see JournalVersion); ReceiptMode is null for version
    /// 2 and must be "full" or "update" for version 3.
    /// </summary>
    private sealed record RecoveryJournal(
        int Version,
        string State,
        OldJournalEntry[] OldFiles,
        NewJournalEntry[] NewFiles,
        string? ReceiptMode = null)
    { public int? SchemaVersion { get; init; } }
    /// <summary>
    /// Original is a bare file name in version 1 and a '/'-separated relative path otherwise;
    /// Sha256 is the original's content hash taken before it moves.
    /// </summary>
    private sealed record OldJournalEntry(string Original, string Backup, string Sha256);
    /// <summary>
    /// Destination and Staged are bare file names; Sha256 is the staged file's hash, which the
    /// destination must match once placed.
    /// </summary>
    private sealed record NewJournalEntry(string Destination, string Staged, string Sha256);
    /// <summary>
    /// Pairs a journal entry with its resolved full paths so later checks need not resolve them
    /// again.
    /// </summary>
    private sealed record CheckedOld(OldJournalEntry Entry, string Original, string Backup);
    private sealed record CheckedNew(NewJournalEntry Entry, string Destination, string Staged);
    /// <summary>
    /// Missing means no file, Expected means its SHA-256 matches the journal, Other means a file
    /// with different contents.
    /// </summary>
    private enum FileState { Missing, Expected, Other }

    private const string  Pending = "pending";
    private const string Committed = "committed";

        /// <summary>
        /// Returns false when there is no journal and true after the journal is deleted; it throws
        /// without changing files when validation fails or a version 3 committed journal needs its
        /// receipt.
        /// </summary>
        public static bool Recover(string target)
    {
        var root = RequireRoot(target);
        var journalPath = WithinRoot(root, JournalFilename);
        if (!File.Exists(journalPath)) return false;

        RejectReparse(journalPath);

        RecoveryJournal journal;
        try
        {
            // Caps the file at 1 MiB before the whole text is read into memory.
            EnsureJournalSize(journalPath);
            journal = JsonSerializer.Deserialize<RecoveryJournal>(File.ReadAllText(journalPath), JsonOptions)
                ?? throw new InvalidDataException("Журнал відновлення порожній.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Журнал відновлення пошкоджений; файли патча не змінено.", ex);
        }

        // Every name is checked before any path built from it is used.
        ValidateJournal(journal, root);

        // A committed v3 journal is completed by the async path, which records the receipt.
        if (JournalVersion(journal) == 3 && journal.State == Committed)
            throw new IOException("Попереднє встановлення ще не завершено. Запустіть інсталятор модпака повторно.");

        var olds = journal.OldFiles.Select(item => new CheckedOld(
            item,
            WithinRoot(root, item.Original),
            WithinRoot(root, item.Backup))).ToArray();
        var news = journal.NewFiles.Select(item => new CheckedNew(
            item,
            WithinRoot(root, item.Destination),
            WithinRoot(root, item.Staged))).ToArray();
        // Runs before any delete or move, so a file combination the install could not have
        // produced stops recovery with nothing changed.
        ValidateCurrentFiles(olds, news, journal.State);

        if (journal.State == Pending)
        {
            foreach (var item in news)
            {
                // Old entries match by name case-insensitively, so only an old package at the root
                // can pair with a destination. The destination is kept only when old and new
                // hashes are equal and the backup is gone, because that file is the restored
                // original.
                var oldEntry = olds.FirstOrDefault(old =>
                    string.Equals(old.Entry.Original, item.Entry.Destination, StringComparison.OrdinalIgnoreCase));
                // If an old package already occupied this destination, that package is the
                // authoritative rollback source. Otherwise remove the staged replacement.
                if (State(item.Destination, item.Entry.Sha256) == FileState.Expected &&
                    (oldEntry == null
                     || State(oldEntry.Backup, oldEntry.Entry.Sha256) != FileState.Missing
                     || State(oldEntry.Original, oldEntry.Entry.Sha256) != FileState.Expected))
                    File.Delete(item.Destination);
                // A staged file whose contents differ from the journal is left in place.
                if (State(item.Staged, item.Entry.Sha256) == FileState.Expected)
                    File.Delete(item.Staged);
            }
            // Runs after new files are deleted so each original slot is free; overwrite is false,
            // so the move throws if a file reappeared there.
            foreach (var item in olds)
                if (State(item.Original, item.Entry.Sha256) == FileState.Missing
                    && State(item.Backup, item.Entry.Sha256) == FileState.Expected)
                    File.Move(item.Backup, item.Original, false);
        }
        else
        {
            // Committed: the new packages stay, and only intact staged copies and backups are
            // removed.
            foreach (var item in news)
                if (State(item.Staged, item.Entry.Sha256) == FileState.Expected)
                    File.Delete(item.Staged);
            foreach (var item in olds)
                if (State(item.Backup, item.Entry.Sha256) == FileState.Expected)
                    File.Delete(item.Backup);
        }
        // Deleted last, so an interruption leaves the journal for another run; each step above
        // checks state first and skips files already handled.
        File.Delete(journalPath);
        return true;
    }

    /// <summary>
    /// Hashes each original and staged file immediately, so all of them must exist; only file names
    /// of backups and staged files are stored and are later resolved against the root.
    /// </summary>
    internal static ReplacementJournal Begin(
        string target,
        IEnumerable<(string Original, string Backup)> oldFiles,
        IEnumerable<(string Destination, string Staged)> newFiles,
        InstallReceiptMode receiptMode)
    {
        var root = RequireRoot(target);
        if (File.Exists(WithinRoot(root, JournalFilename)))
            throw new IOException("Попереднє відновлення встановлення ще не завершено.");

        // Example: InstallReceiptMode.None gives version 2; any other mode gives version 3.
        var version = receiptMode == InstallReceiptMode.None ? 2 : 3;
        var olds = oldFiles.Select(item => new OldJournalEntry(
            RelativeOriginal(root, item.Original), Path.GetFileName(item.Backup), Hash(item.Original))).ToArray();
        var news = newFiles.Select(item => new NewJournalEntry(
            Path.GetFileName(item.Destination), Path.GetFileName(item.Staged), Hash(item.Staged))).ToArray();
        // A mode other than Full or Update yields null, which ValidateJournal rejects for version
        // 3, so no journal is written.
        var modeName = receiptMode switch { InstallReceiptMode.Full => "full", InstallReceiptMode.Update => "update", _ => null };
        var journal = new RecoveryJournal(version, Pending, olds, news, modeName);
        ValidateJournal(journal, root);
        // Without replace, Write throws if a journal appeared since the check above.
        Write(root, journal);
        return new ReplacementJournal(root);
    }

    /// <summary>The one transition that changes recovery direction.</summary>
    internal static void MarkCommitted(ReplacementJournal transaction)
    {
        // Rereads from disk rather than trusting any earlier copy, and refuses anything but a
        // pending journal.
        var journal = Read(transaction.Root);
        ValidateJournal(journal, transaction.Root);
        if (journal.State != Pending)
            throw new InvalidDataException("Некоректний стан журналу встановлення.");
        // After this swap Recover keeps the new packages and only cleans up instead of restoring
        // backups.
        Write(transaction.Root, journal with { State = Committed }, replace: true);
    }

    /// <summary>
    /// Removes only the journal; staged copies and backups are not touched here.
    /// </summary>
    internal static void Complete(ReplacementJournal transaction)
    {
        var path = WithinRoot(transaction.Root, JournalFilename);
        if (File.Exists(path)) File.Delete(path);
    }

    public static async Task<bool> RecoverAsync(
        GameInstallation game,
        SelectionStore store,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(game);
        ArgumentNullException.ThrowIfNull(store);
        ct.ThrowIfCancellationRequested();
        // Inspects the game again and requires the same patch folder as the caller's object before
        // anything is touched.
        var verified = GameInstallationService.Inspect(game.RootPath, true);
        if (!SamePath(verified.PatchPath, game.PatchPath))
            throw new GameInstallationException("Папка гри або патча змінилася. Повторіть встановлення.");
        GameInstallationService.CheckNotRunning(verified, anyClient: false);
        var root = RequireRoot(verified.PatchPath);
        if (!File.Exists(WithinRoot(root, JournalFilename))) return false;
        var recoveryJournal = Read(root);
        ValidateJournal(recoveryJournal, root);
        // Only version 3 committed journals need the receipt; every other journal goes to Recover,
        // which reads and validates it again.
        if (JournalVersion(recoveryJournal) == 3 && recoveryJournal.State == Committed)
            await CompleteReceiptAsync(verified, store, ct).ConfigureAwait(false);
        else Recover(root);
        return true;
    }

    /// <summary>
    /// Writes the uninstall receipt first and deletes staged files, backups and the journal only
    /// afterwards, so a failure while recording leaves the journal for a retry.
    /// </summary>
    public static async Task CompleteReceiptAsync(GameInstallation game, SelectionStore store, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(game);
        ArgumentNullException.ThrowIfNull(store);
        ct.ThrowIfCancellationRequested();
        var verified = GameInstallationService.Inspect(game.RootPath, true);
        if (!SamePath(verified.PatchPath, game.PatchPath))
            throw new GameInstallationException("Папка гри або патча змінилася. Повторіть встановлення.");
        var root = RequireRoot(verified.PatchPath);
        var journal = Read(root);
        ValidateJournal(journal, root);
        if (JournalVersion(journal) != 3 || journal.State != Committed || journal.ReceiptMode is not ("full" or "update"))
            throw new InvalidDataException("Журнал встановлення не містить завершеного запису належності.");
        var checkedNew = journal.NewFiles.Select(item => new CheckedNew(
            item, WithinRoot(root, item.Destination), WithinRoot(root, item.Staged))).ToArray();
        var checkedOld = journal.OldFiles.Select(item => new CheckedOld(
            item, WithinRoot(root, item.Original), WithinRoot(root, item.Backup))).ToArray();
        ValidateCurrentFiles(checkedOld, checkedNew, Committed);
        // Receipt entries are built from destination names alone.
        var packages = checkedNew.Select(item => ReceiptPackage(item.Entry.Destination)).ToArray();
        var inventory = new UninstallInventory(store);
        // "full" records the new packages; "update" records them only when the game root already
        // has a non-legacy record, and otherwise records a legacy entry.
        if (journal.ReceiptMode == "full") await inventory.RecordAsync(verified, packages, ct).ConfigureAwait(false);
        else
        {
            var existing = await inventory.LoadAsync(ct).ConfigureAwait(false);
            var recorded = existing?.Installations.FirstOrDefault(item => SamePath(item.GameRoot, verified.RootPath));
            if (recorded is null || recorded.Legacy) await inventory.RecordLegacyAsync(verified, ct).ConfigureAwait(false);
            else await inventory.RecordAsync(verified, packages, ct).ConfigureAwait(false);
        }
        foreach (var item in checkedNew)
            if (State(item.Staged, item.Entry.Sha256) == FileState.Expected) File.Delete(item.Staged);
        foreach (var item in checkedOld)
            if (State(item.Backup, item.Entry.Sha256) == FileState.Expected) File.Delete(item.Backup);
        // Journal removed last, after the leftovers it describes.
        File.Delete(WithinRoot(root, JournalFilename));
    }

    /// <summary>
    /// Puts the packages of a committed version 3 journal back in place: checks the set against the
    /// journal, stages and verifies every copy, then moves each over its destination. The journal
    /// itself is neither changed nor deleted.
    /// </summary>
    internal static async Task RepairCommittedAsync(
        string target,
        IReadOnlyList<PreparedPackage> packages,
        IProgress<TransferProgress> progress,
        CancellationToken ct)
    {
        var root = RequireRoot(target);
        var journal = Read(root);
        ValidateJournal(journal, root);
        if (JournalVersion(journal) != 3 || journal.State != Committed)
            throw new IOException("Попередню операцію потрібно відновити перед повторним встановленням.");
        var entries = journal.NewFiles.ToDictionary(item => item.Destination, StringComparer.OrdinalIgnoreCase);
        // Equal counts, distinct names and every name found in the journal together mean the same
        // set; for example three entries need exactly three differently named packages.
        if (entries.Count != packages.Count || packages.Select(p => p.Filename)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count() != packages.Count)
            throw new IOException("Набір повторного встановлення змінився.");
        foreach (var package in packages)
        {
            ct.ThrowIfCancellationRequested();
            // Each downloaded file must hash to the journal's value for its name.
            if (!entries.TryGetValue(package.Filename, out var entry)
                || !Hash(package.Path).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Файл для повторного встановлення змінився. Повторіть завантаження.");
            // Called only for the path and link checks; the result is discarded.
            WithinRoot(root, entry.Destination);
            WithinRoot(root, entry.Staged);
        }
        // Backups may be missing, but one with altered contents stops the repair.
        foreach (var old in journal.OldFiles)
            if (State(WithinRoot(root, old.Backup), old.Sha256) == FileState.Other)
                throw new IOException("Резервні файли попередньої операції змінилися.");
        // Every copy is staged and verified before any destination is overwritten, so a failed
        // copy leaves destinations as they were.
        try
        {
            foreach (var package in packages)
            {
                ct.ThrowIfCancellationRequested();
                var entry = entries[package.Filename];
                var staged = WithinRoot(root, entry.Staged);
                // FileMode.Create truncates any leftover staged file of the same name.
                await using (var input = new FileStream(package.Path, FileMode.Open,
                    FileAccess.Read, FileShare.Read, 81920, useAsync: true))
                await using (var output = new FileStream(staged, FileMode.Create, FileAccess.Write,
                    FileShare.None, 81920, FileOptions.WriteThrough | FileOptions.Asynchronous))
                {
                    await input.CopyToAsync(output, ct).ConfigureAwait(false);
                    await output.FlushAsync(ct).ConfigureAwait(false);
                    // The async flush empties the stream buffer; this call also asks the OS to
                    // write its buffers to disk.
                    output.Flush(flushToDisk: true);
                }
                // Rehashes from disk, so a copy that differs stops the repair before the second
                // pass.
                if (State(staged, entry.Sha256) != FileState.Expected)
                    throw new IOException("Перевірка повторно підготовленого файла не пройшла.");
            }
            foreach (var package in packages)
            {
                ct.ThrowIfCancellationRequested();
                var entry = entries[package.Filename];
                var destination = WithinRoot(root, entry.Destination);
                // Checked separately because an overwriting file move does not replace a
                // directory.
                if (Directory.Exists(destination)) throw new IOException("Шлях повторного встановлення зайнятий папкою.");
                File.Move(WithinRoot(root, entry.Staged), destination, overwrite: true);
                // Reports the full size as both done and total once the package is in place.
                progress.Report(new TransferProgress(package.Mod.ModKey, "install",
                    package.Size, package.Size, "installed"));
            }
        }
        finally
        {
            // Runs on success and failure; after success the staged files have already moved, so
            // this clears only those from an aborted pass.
            foreach (var item in journal.NewFiles)
            {
                var path = WithinRoot(root, item.Staged);
                if (File.Exists(path)) File.Delete(path);
            }
        }
    }

    /// <summary>
    /// Same link, size and parse checks as Recover, with its own error message.
    /// </summary>
    private static RecoveryJournal Read(string root)
    {
        var path = WithinRoot(root, JournalFilename);
        RejectReparse(path);
        try
        {
            EnsureJournalSize(path);
            return JsonSerializer.Deserialize<RecoveryJournal>(File.ReadAllText(path), JsonOptions)
                ?? throw new InvalidDataException("Журнал відновлення порожній.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Журнал відновлення пошкоджений.", ex);
        }
    }

    /// <summary>
    /// Writes to a new temporary file with write-through and a disk flush, then moves it over the
    /// journal path, so a reader sees either the previous journal or the complete new one.
    /// </summary>
    private static void Write(string root, RecoveryJournal journal, bool replace = false)
    {
        var path = WithinRoot(root, JournalFilename);
        if (!replace && File.Exists(path))
            throw new IOException("Попереднє відновлення встановлення ще не завершено.");
        var temp = WithinRoot(root, ".renmeren-update-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(journal, JsonOptions);
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            // With replace false the move throws if a journal already exists.
            File.Move(temp, path, replace);
        }
        finally
        {
            // Removes the temporary file only when the move did not happen.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Checks form only, not file contents: versions 1 to 3, a known state, non-null arrays and a
    /// receipt mode for version 3, then each entry's names, hash text and uniqueness.
    /// </summary>
    private static void ValidateJournal(RecoveryJournal journal, string root)
    {
        var version = JournalVersion(journal);
        // Example: Version 0 with no SchemaVersion gives 0 and is rejected.
        if (version is not 1 and not 2 and not 3 || journal.State is not (Pending or Committed)
            || journal.OldFiles is null || journal.NewFiles is null
            || (version == 3 && journal.ReceiptMode is not ("full" or "update")))
            throw new InvalidDataException("Журнал відновлення має некоректний формат.");
        // Case-insensitive sets reject two entries that differ only in letter case, which keeps
        // the later ToDictionary calls from throwing.
        var originals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var backups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in journal.OldFiles)
        {
            // Version 1 originals must be bare file names; later versions may name a subfolder.
            if (item is null || (version == 1 ? !SafeWotmod(item.Original) : !SafeRelativeWotmod(item.Original)) || !OldName.IsMatch(item.Backup)
                || !HashText(item.Sha256) || !originals.Add(item.Original) || !backups.Add(item.Backup))
                throw new InvalidDataException("Журнал відновлення містить небезпечний шлях.");
            // Resolved here for the containment and link checks, before any caller acts.
            WithinRoot(root, item.Original);
            WithinRoot(root, item.Backup);
        }
        var destinations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var staged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in journal.NewFiles)
        {
            if (item is null || !SafeWotmod(item.Destination) || !UpdateName.IsMatch(item.Staged)
                || !HashText(item.Sha256) || !destinations.Add(item.Destination) || !staged.Add(item.Staged))
                throw new InvalidDataException("Журнал відновлення містить небезпечний шлях.");
            WithinRoot(root, item.Destination);
            WithinRoot(root, item.Staged);
        }
    }

    /// <summary>
    /// Compares the disk with the journal before anything changes and throws for combinations the
    /// install does not produce.
    /// </summary>
    private static void ValidateCurrentFiles(
        IReadOnlyList<CheckedOld> olds,
        IReadOnlyList<CheckedNew> news,
        string state)
    {
        var byDestination = news.ToDictionary(item => item.Entry.Destination, StringComparer.OrdinalIgnoreCase);
        foreach (var item in olds)
        {
            // Example: old and new "a.wotmod" with hashes X and Y, mid-swap: the original holds Y,
            // so it is Other, committedSameName is true and backup X is Expected, which is
            // allowed.
            var original = State(item.Original, item.Entry.Sha256);
            var backup = State(item.Backup, item.Entry.Sha256);
            var committedSameName = byDestination.TryGetValue(item.Entry.Original, out var replacement)
                && State(item.Original, replacement.Entry.Sha256) == FileState.Expected;
            // An original matching both old and new hashes while its backup also exists is allowed
            // only when the two hashes are equal.
            var allowedPending = original == FileState.Expected && backup == FileState.Expected && committedSameName;
            var allowedCommitted = original == FileState.Other && committedSameName
                && (backup == FileState.Expected || (state == Committed && backup == FileState.Missing));
            // Also stops a pending recovery where neither original nor backup remains, since the
            // old package could not be restored.
            if ((original == FileState.Other && !allowedCommitted)
                || backup == FileState.Other
                || (original == FileState.Expected && backup == FileState.Expected && !allowedPending)
                || (state == Pending && original == FileState.Missing && backup == FileState.Missing))
                throw new IOException("Файли для відновлення змінилися; автоматичне відновлення зупинено.");
        }
        // Keys are unique because ValidateJournal rejects duplicate originals.
        var oldsByName = olds.ToDictionary(item => item.Entry.Original, StringComparer.OrdinalIgnoreCase);
        foreach (var item in news)
        {
            var destination = State(item.Destination, item.Entry.Sha256);
            var staged = State(item.Staged, item.Entry.Sha256);
            // A destination holding something else is tolerated only while pending, when it still
            // holds the old package whose backup was never made.
            if (destination == FileState.Other || staged == FileState.Other)
            {
                if (!oldsByName.TryGetValue(item.Entry.Destination, out var old)
                    || State(item.Destination, old.Entry.Sha256) != FileState.Expected
                    || State(old.Backup, old.Entry.Sha256) != FileState.Missing
                    || staged == FileState.Other || state != Pending)
                    throw new IOException("Файли для відновлення змінилися; автоматичне відновлення зупинено.");
            }
            else if (state == Committed && destination != FileState.Expected)
                throw new IOException("Завершене встановлення змінилося; автоматичне очищення зупинено.");
        }
    }

    /// <summary>
    /// Requires a fully qualified existing folder with no link in it or above it, and returns the
    /// normalized path every other check builds on.
    /// </summary>
    private static string RequireRoot(string target)
    {
        if (string.IsNullOrWhiteSpace(target) || !Path.IsPathFullyQualified(target))
            throw new IOException("Папка патча має бути повним шляхом.");
        var root = Path.GetFullPath(target);
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException("Папка патча не існує.");
        RejectReparse(root);
        return root;
    }

    /// <summary>
    /// Returns a full path even when no file exists there yet; journal names always use '/' and are
    /// split on it here.
    /// </summary>
    private static string WithinRoot(string root, string name)
    {
        if (!SafeRelativePath(name)) throw new InvalidDataException("Небезпечний шлях журналу.");
        var full = Path.GetFullPath(Path.Combine(root,
            Path.Combine(name.Split(['/'], StringSplitOptions.None))));
        // Example: root C:\game\mods gives prefix C:\game\mods\, so C:\game\mods2\x.wotmod fails
        // the test.
        if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Небезпечний шлях журналу.");
        // Folders between the root and the file must not be links either.
        GamePathSafety.EnsureNoReparseAncestors(Path.GetDirectoryName(full));
        if (File.Exists(full) && GamePathSafety.IsReparsePoint(full))
            throw new IOException("Шлях відновлення містить посилання.");
        return full;
    }

    /// <summary>
    /// Converts a full path to the journal's '/' form; WithinRoot then throws if the path lies
    /// outside the root.
    /// </summary>
    private static string RelativeOriginal(string root, string path)
    {
        var relative = Path.GetRelativePath(root, Path.GetFullPath(path)).Replace('\\', '/');
        WithinRoot(root, relative);
        return relative;
    }

    /// <summary>
    /// Example: "sub/a.wotmod" passes; "sub\\a.wotmod", "C:a", "a./b", "../a" and "a//b" fail.
    /// </summary>
    private static bool SafeRelativePath(string value) =>
        !string.IsNullOrEmpty(value) && !Path.IsPathRooted(value)
        && !value.Contains('\\') && !value.Contains(':')
        && value.Split('/', StringSplitOptions.None).All(part => part.Length > 0 && part is not "." and not ".."
            && !part.EndsWith('.') && !part.EndsWith(' ') && part.IndexOfAny(['<', '>', '"', '|', '?', '*']) < 0);

    private static bool SafeRelativeWotmod(string value) =>
        SafeRelativePath(value) && value.EndsWith(".wotmod", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Walks from the file's folder, or the given folder, up to the drive root, then checks the
    /// file itself.
    /// </summary>
    private static void RejectReparse(string path)
    {
        for (var current = new DirectoryInfo(File.Exists(path)
            ? Path.GetDirectoryName(path)! : path); current is not null; current = current.Parent)
            if (current.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Шлях відновлення містить посилання або junction.");
        if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Файл відновлення є посиланням.");
    }

    private static void EnsureJournalSize(string path)
    {
        // 1024 * 1024 is 1,048,576 bytes.
        if (new FileInfo(path).Length > 1024 * 1024)
            throw new InvalidDataException("Журнал відновлення завеликий.");
    }

    /// <summary>
    /// A missing file is reported without reading; otherwise the file is hashed and compared in
    /// fixed time.
    /// </summary>
    private static FileState State(string path, string expected)
    {
        if (!File.Exists(path)) return FileState.Missing;
        RejectReparse(path);
        return CryptographicOperations.FixedTimeEquals(
            Convert.FromHexString(Hash(path)), Convert.FromHexString(expected))
            ? FileState.Expected : FileState.Other;
    }

    /// <summary>
    /// Returns 64 uppercase hex characters; the journal may store either case, and both State and
    /// the equality checks ignore case.
    /// </summary>
    private static string Hash(string path)
    {
        RejectReparse(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 81920, FileOptions.SequentialScan);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Example: 64 characters, each 0-9 or a-f in either case; null fails because null is not 64.
    /// </summary>
    private static bool HashText(string? value) =>
        value?.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Example: Version 0 with SchemaVersion 3 gives 3.
    /// </summary>
    private static int JournalVersion(RecoveryJournal journal) => journal.Version != 0 ? journal.Version : journal.SchemaVersion ?? 0;

    /// <summary>
    /// Case-insensitive compare of fully resolved paths.
    /// </summary>
    private static bool SamePath(string left, string right) =>
        string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Names the package after its file for key, name and filename, with an empty string and 0 for
    /// the remaining constructor arguments.
    /// </summary>
    private static PreparedPackage ReceiptPackage(string filename) =>
        new(new CatalogMod
        {
            ModKey = filename,
            Name = filename,
            Role = "dependency",
            Availability = "active",
            Package = new CatalogPackage { ModKey = filename, Filename = filename }
        }, string.Empty, filename, 0);

    /// <summary>
    /// Accepts only a bare name ending in .wotmod; "x/a.wotmod" and "a..wotmod" both fail.
    /// </summary>
    private static bool SafeWotmod(string? value) =>
        value is not null && value == Path.GetFileName(value)
        && value.EndsWith(".wotmod", StringComparison.OrdinalIgnoreCase)
        && !value.Contains("..", StringComparison.Ordinal)
        && value.IndexOfAny(['/', '\\', ':']) < 0;
}
