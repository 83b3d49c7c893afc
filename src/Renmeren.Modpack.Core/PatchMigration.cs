/*
 * Runs a journaled migration that moves verified files from an older patch folder into the current
 * patch folder, then either accepts the install and cleans older patches or puts the files back.
 * BeginAsync validates and writes a "pending" journal before anything moves. MoveAsync moves each
 * file with a hash check before and after. CommitAsync verifies every expected installed file and
 * rewrites the journal as "committed". CompleteAsync cleans up and deletes the journal,
 * RollbackAsync reverses pending moves, and RecoverAsync picks one of them from a leftover
 * journal's state.
 */
using System.Text.Json;

namespace Renmeren.Modpack.Core;

/// <summary>
/// Журнал перенесення файлів попереднього патча в поточний.
/// </summary>
/// <remarks>
/// Журнал зберігає переноси, файли попереднього патча та очікувані встановлені
/// файли. Незавершену операцію повертає назад, а прийняту завершує очищенням
/// попередніх патчів.
/// </remarks>
public sealed class PatchMigration
{
    /// <summary>
    /// The journal lives under the store root, so one unfinished migration blocks BeginAsync for
    /// any client until RecoverAsync resolves it.
    /// </summary>
    public const string JournalFilename = "patch-migration.json";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly SelectionStore _store;
    private readonly string _path;
    /// <summary>
    /// Not readonly because CommitAsync swaps in a copy whose State is "committed" before rewriting
    /// the file.
    /// </summary>
    private Journal _journal;

    private PatchMigration(SelectionStore store, Journal journal)
    {
        _store = store;
        _path = Path.Combine(store.Root, JournalFilename);
        _journal = journal;
    }

    public static async Task<PatchMigration> BeginAsync(
        InstallationPlan plan,
        SelectionStore store,
        bool cleanPrevious,
        bool reuse,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Each reused file becomes a move from its older-patch path to the current patch folder
        // under the package filename, carrying the expected SHA-256 and size for both checks.
        Move[] moves = [.. plan.ReusedFiles.Select(f => new Move(
            f.SourcePath, Path.Combine(plan.Game.PatchPath, f.Mod.Package.Filename),
            f.Sha256, f.Size))];
        // Sources are compared case-insensitively; if two mods reused one old file, the second
        // File.Move would fail after the first had already taken it.
        if (moves.Select(m => m.Source).Distinct(StringComparer.OrdinalIgnoreCase).Count() != moves.Length)
        {
            throw new IOException("Файл попереднього патча обрано для перенесення кілька разів.");
        }

        // Owned files are recorded only when reuse is on and a previous installation exists. A
        // package without a size gets 0 here, which Validate rejects through its Size <= 0 check.
        Journal journal = new(
            1,
            "pending",
            plan.Game.RootPath,
            plan.Game.PatchPath,
            cleanPrevious,
            moves,
            reuse && plan.HasPreviousInstallation ? plan.PreviousFiles : [],
            [.. plan.Mods.Select(m => new FinalFile(m.Package.Filename, m.Package.Sha256 ?? "", m.Package.Size.GetValueOrDefault()))]);
        PatchMigration operation = new(store, journal);
        // Validation runs before the existing-journal check and the write, so a bad plan never
        // reaches disk.
        operation.Validate();
        if (File.Exists(operation._path))
        {
            throw new IOException("Попереднє перенесення ще не завершено. Відкрийте інсталятор повторно.");
        }

        Directory.CreateDirectory(store.Root);
        // The journal is on disk before any file moves, so a crash mid-migration leaves a pending
        // journal that RecoverAsync rolls back.
        await operation.WriteAsync(ct).ConfigureAwait(false);
        return operation;
    }

    public async Task MoveAsync(
        IProgress<TransferProgress> progress,
        CancellationToken ct)
    {
        Validate();
        // Перший SHA перевіряє джерело; після переносу той самий SHA
        // перевіряє перенесений файл.
        foreach (Move move in _journal.Moves)
        {
            ct.ThrowIfCancellationRequested();
            // Checked on every iteration, so starting the game between two files stops the
            // migration before the next move.
            GameInstallationService.CheckNotRunning(
                GameInstallationService.Inspect(_journal.Root, true));
            if (!await InstallationPlanner
                    .MatchesAsync(move.Source, move.Sha256, move.Size, true, ct).ConfigureAwait(false))
            {
                throw new IOException("Файл попереднього патча змінився. Повторіть встановлення.");
            }

            // Directories are rejected too; the earlier duplicate-destination check in Validate
            // only covers entries within this journal.
            if (File.Exists(move.Destination) || Directory.Exists(move.Destination))
            {
                throw new IOException("У поточному патчі вже є файл для перенесення. Повторіть перевірку папки.");
            }

            // Validate requires source and destination on the same volume root, and overwrite is
            // off so an existing file is never replaced.
            File.Move(move.Source, move.Destination, overwrite: false);
            // If this check fails the file stays at the destination; rollback rehashes it there
            // and moves it back.
            if (!await InstallationPlanner
                    .MatchesAsync(move.Destination, move.Sha256, move.Size, true, ct).ConfigureAwait(false))
            {
                throw new IOException("Перевірка перенесеного файла не пройшла.");
            }
        }
    }

    /// <summary>
    /// Приймає оновлення лише після того, як кожен очікуваний файл
    /// має фінальний розмір та SHA-256.
    /// </summary>
    public async Task CommitAsync(CancellationToken ct)
    {
        Validate();
        foreach (FinalFile file in _journal.Finals)
        {
            if (!await InstallationPlanner
                .MatchesAsync(Path.Combine(_journal.Target, file.Filename), file.Sha256,
                    file.Size, true, ct).ConfigureAwait(false))
            {
                throw new IOException("Встановлення не пройшло перевірку. Попередні патчі не очищено.");
            }
        }

        // State flips only after every final file matched; from here on RecoverAsync completes the
        // migration instead of rolling it back.
        _journal = _journal with { State = "committed" };
        await WriteAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Після повторної перевірки встановлених файлів очищає попередні патчі та видаляє журнал.
    /// </summary>
    public async Task CompleteAsync(CancellationToken ct)
    {
        Validate();
        // Cleanup of older patches is allowed only after a successful commit.
        if (_journal.State != "committed")
        {
            throw new IOException("Перенесення ще не завершено.");
        }

        GameInstallation game =
            GameInstallationService.Inspect(_journal.Root, true);
        GameInstallationService.CheckNotRunning(game);
        // Re-verified because completion can run much later through RecoverAsync, and the files
        // may have changed since commit.
        foreach (FinalFile file in _journal.Finals)
        {
            if (!await InstallationPlanner
                .MatchesAsync(Path.Combine(_journal.Target, file.Filename), file.Sha256,
                    file.Size, true, ct).ConfigureAwait(false))
            {
                throw new IOException("Встановлені файли змінилися. Очищення попередніх патчів зупинено.");
            }
        }

        // With CleanPrevious the cleanup service handles older patches; otherwise only owned files
        // whose hash still matches are deleted, and any changed file is kept.
        if (_journal.CleanPrevious)
        {
            await GameCleanup.ExecuteAsync(
                game, new CleanupOptions(false, true, false, false),
                ct).ConfigureAwait(false);
        }
        else
        {
            foreach (PreviousOwnedFile file in _journal.Owned)
            {
                ct.ThrowIfCancellationRequested();
                if (await InstallationPlanner.MatchesAsync(
                    file.Path, file.Sha256, default,
                    true, ct).ConfigureAwait(false))
                {
                    File.Delete(file.Path);
                }
            }
        }

        // The journal is deleted last, so an interruption anywhere earlier makes RecoverAsync
        // repeat the whole completion.
        await new UninstallInventory(_store).PruneMissingAsync(game, ct)
            .ConfigureAwait(false);
        File.Delete(_path);
    }

    public async Task RollbackAsync(CancellationToken ct)
    {
        Validate();
        // After commit, rollback does nothing and keeps the journal, so a later RecoverAsync
        // completes the migration.
        if (_journal.State == "committed")
        {
            return;
        }

        GameInstallationService.CheckNotRunning(
            GameInstallationService.Inspect(_journal.Root, true));
        // Moves are undone in reverse order. A source that still exists was never moved; it must
        // be unchanged and is skipped.
        foreach (Move move in _journal.Moves.Reverse())
        {
            ct.ThrowIfCancellationRequested();
            if (File.Exists(move.Source))
            {
                if (!await InstallationPlanner
                        .MatchesAsync(move.Source, move.Sha256, move.Size, true, ct).ConfigureAwait(false))
                {
                    throw new IOException("Попередній файл змінився. Автоматичне повернення зупинено.");
                }

                continue;
            }

            if (!await InstallationPlanner
                    .MatchesAsync(move.Destination, move.Sha256, move.Size, true, ct).ConfigureAwait(false))
            {
                throw new IOException("Не вдалося повернути перенесений файл. Повторіть встановлення.");
            }

            // File.Move does not create folders, so a vanished older patch folder stops the
            // rollback with a clear message.
            if (!Directory.Exists(Path.GetDirectoryName(move.Source)))
            {
                throw new IOException("Папка попереднього патча зникла.");
            }

            File.Move(move.Destination, move.Source, overwrite: false);
        }

        // Reached only when every move is restored; any exception above leaves the journal for the
        // next recovery attempt.
        File.Delete(_path);
    }

    /// <summary>Автоматично повертає або завершує операцію вибраного клієнта.</summary>
    public static async Task<bool> RecoverAsync(
        GameInstallation selected, SelectionStore store, CancellationToken ct = default)
    {
        // Returns false when no journal exists and true after it was completed or rolled back.
        string path = Path.Combine(store.Root, JournalFilename);
        InstallationPlanner.EnsureSafePath(path);
        if (!File.Exists(path))
        {
            return false;
        }

        // Size cap of 1 MiB (1024 × 1024 bytes) before the whole file is read into memory.
        if (new FileInfo(path).Length > 1024 * 1024)
        {
            throw new InvalidDataException("Журнал перенесення завеликий.");
        }

        string text = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
        // A journal whose JSON is the literal null deserializes to null and is treated as damaged.
        Journal journal =
            JsonSerializer.Deserialize<Journal>(text, Json)
            ?? throw new InvalidDataException("Журнал перенесення пошкоджено.");
        // The store is shared, so a journal made for another client root blocks work on the
        // selected one.
        if (!InstallationPlanner.Same(journal.Root, selected.RootPath))
        {
            throw new IOException("Завершіть попередню операцію в іншому клієнті гри перед новим встановленням.");
        }

        PatchMigration operation = new(store, journal);
        if (journal.State == "committed")
        {
            await operation.CompleteAsync(ct).ConfigureAwait(false);
        }
        else
        {
            await operation.RollbackAsync(ct).ConfigureAwait(false);
        }

        return true;
    }

    /// <summary>
    /// Re-checks the journal against the live game folder before each step, because a recovered
    /// journal is read from disk and the folders may have changed since it was written.
    /// </summary>
    private void Validate()
    {
        InstallationPlanner.EnsureSafePath(_path);
        // Only version 1 and the two known states are accepted, and list fields missing from the
        // JSON come back null and are rejected here.
        if (_journal.Version != 1 || _journal.State is not ("pending" or "committed")
            || _journal.Moves is null || _journal.Owned is null || _journal.Finals is null
            || !Path.IsPathFullyQualified(_journal.Root) || !Path.IsPathFullyQualified(_journal.Target))
        {
            throw new InvalidDataException("Некоректний журнал перенесення.");
        }

        GameInstallation game = GameInstallationService.Inspect(_journal.Root, true);
        // If the game's current patch folder no longer equals the recorded target, every
        // destination path would be wrong.
        if (!InstallationPlanner.Same(game.PatchPath, _journal.Target))
        {
            throw new IOException("Папка поточного патча змінилася. Перенесення зупинено.");
        }

        GamePathSafety.RejectOverlap(_journal.Root, _store.Root);
        // Destinations are deduplicated case-insensitively; two moves to one file would make the
        // second File.Move throw midway.
        HashSet<string> destinations = new(StringComparer.OrdinalIgnoreCase);
        foreach (Move move in _journal.Moves)
        {
            // Each source must lie in an older patch, and each destination must be a safe name
            // directly in the current patch folder on the same volume root as its source.
            if (!InstallationPlanner.TryOlderPath(game, move.Source, out _)
                || !InstallationPlanner.IsSha(move.Sha256) || move.Size <= 0
                || !InstallationPlanner.SafeName(Path.GetFileName(move.Destination))
                || !InstallationPlanner.Same(Path.GetDirectoryName(move.Destination), game.PatchPath)
                || !destinations.Add(move.Destination)
                || !InstallationPlanner.Same(
                    InstallationPlanner.VolumeRoot(move.Source),
                    InstallationPlanner.VolumeRoot(move.Destination)))
            {
                throw new InvalidDataException("Небезпечний шлях перенесення.");
            }

            InstallationPlanner.EnsureSafePath(move.Source);
            InstallationPlanner.EnsureSafePath(move.Destination);
        }

        foreach (PreviousOwnedFile file in _journal.Owned)
        {
            // Owned files are deleted during completion, so each must lie in an older patch and
            // carry a well-formed SHA-256.
            if (!InstallationPlanner.TryOlderPath(game, file.Path, out _)
                || !InstallationPlanner.IsSha(file.Sha256))
            {
                throw new InvalidDataException("Небезпечний шлях очищення.");
            }

            InstallationPlanner.EnsureSafePath(file.Path);
        }

        HashSet<string> finals = new(StringComparer.OrdinalIgnoreCase);
        foreach (FinalFile file in _journal.Finals)
        {
            // Final filenames must be unique case-insensitively, have a positive size and a valid
            // hash, since CommitAsync and CompleteAsync verify each one.
            if (!InstallationPlanner.SafeName(file.Filename) || !InstallationPlanner.IsSha(file.Sha256)
                || file.Size <= 0 || !finals.Add(file.Filename))
            {
                throw new InvalidDataException("Некоректний список встановлених файлів.");
            }
        }
    }

    private async Task WriteAsync(CancellationToken ct)
    {
        // A GUID makes the temp name unique, and CreateNew refuses to reuse an existing file.
        string temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (FileStream stream = new(
                temp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                4096, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(stream, _journal, Json, ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);
                // Forces the OS buffers to disk, so the content is durable before the rename
                // replaces the journal.
                stream.Flush(flushToDisk: true);
            }

            // The journal is replaced only after the full content is written, so an interrupted
            // write leaves the previous journal intact.
            File.Move(temp, _path, overwrite: true);
        }
        finally
        {
            // Removes the temp file when serialization or the move failed; after a successful move
            // it no longer exists.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    private sealed record Move(string Source, string Destination, string Sha256, long Size);

    private sealed record FinalFile(string Filename, string Sha256, long Size);

    /// <summary>
    /// Serialized as is, so renaming these properties would make existing journals unreadable.
    /// </summary>
    private sealed record Journal(
        int Version,
        string State,
        string Root,
        string Target,
        bool CleanPrevious,
        IReadOnlyList<Move> Moves,
        IReadOnlyList<PreviousOwnedFile> Owned,
        IReadOnlyList<FinalFile> Finals);
}
