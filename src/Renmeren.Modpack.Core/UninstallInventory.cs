/*
 * Keeps installations.json under the store root, recording for each game root the installed
 * .wotmod files with their SHA-256 hashes and a shared-library flag. RecordAsync checks that each
 * package lies inside the verified patch folder with no links on the way, hashes it, and merges
 * the entries into that root's record, replacing entries with the same relative path.
 * RecordLegacyAsync replaces a root's record with an empty legacy marker, and PruneMissingAsync
 * drops entries whose files no longer exist. All three mutating methods run under one static
 * semaphore, load and validate the whole document, and rewrite it through a temporary file moved
 * over the target. LoadAsync returns null when no file exists and throws InvalidDataException for
 * oversized, empty, corrupt or invalid content.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Renmeren.Modpack.Core;

/// <summary>
/// Legacy marks a game root recorded without an itemized file list; loading rejects a legacy entry
/// that lists any files.
/// </summary>
public sealed record UninstallInventoryInstallation(string GameRoot, IReadOnlyList<UninstallInventoryFile> Files, bool Legacy = false);

/// <summary>
/// Loading accepts only SchemaVersion 1 and a non-null installation list.
/// </summary>
public sealed record UninstallInventoryDocument(int SchemaVersion, IReadOnlyList<UninstallInventoryInstallation> Installations);

public sealed class UninstallInventory
{
    private const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Static, so every instance in the process shares one gate; each load-modify-write of the file
    /// runs under it, which keeps concurrent record or prune calls from overwriting each other's
    /// changes.
    /// </summary>
    private static readonly SemaphoreSlim WriteGate = new(1, 1);
    /// <summary>
    /// Names are written in camelCase but read case-insensitively, so either spelling of a property
    /// loads.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// A package whose bare filename matches any pattern is flagged as shared; each prefix must be
    /// followed by _, ., - or the end, so izeberg.modssettingsapi_1.wotmod matches while
    /// izeberg.modssettingsapix.wotmod does not.
    /// </summary>
    private static readonly Regex[] SharedLibraryNames =
    [
        new(@"^(?:me\.)?poliroid\.modslist(?:api)?(?:[_.-]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
        new(@"^izeberg\.modssettingsapi(?:[_.-]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
        new(@"^net\.(?:openwg|wg)\.gameface(?:[_.-]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
    ];
    /// <summary>
    /// Roots and relative paths are compared ordinally ignoring case, so paths that differ only in
    /// letter case count as one entry.
    /// </summary>
    private static readonly StringComparer PathComparer = StringComparer.OrdinalIgnoreCase;

    private readonly SelectionStore _store;

    public UninstallInventory(SelectionStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        Path = System.IO.Path.Combine(_store.Root, "installations.json");
    }

    public string Path { get; }

    public bool Exists => File.Exists(Path);

    /// <summary>
    /// Checks for the same file without building an instance, and returns false rather than
    /// throwing for a null store.
    /// </summary>
    public static bool HasRecordedInstall(SelectionStore store)
    {
        return store is not null && File.Exists(System.IO.Path.Combine(store.Root, "installations.json"));
    }

    /// <summary>
    /// Every package is checked and hashed before the gate is taken, so slow hashing does not block
    /// other writers, and any unsafe or missing package throws before the file is touched.
    /// </summary>
    public async Task RecordAsync(GameInstallation game, IReadOnlyList<PreparedPackage> packages, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(game);
        ArgumentNullException.ThrowIfNull(packages);
        ct.ThrowIfCancellationRequested();
        // Later steps use the freshly inspected paths rather than the caller's.
        var verifiedGame = ValidateGame(game);

        List<UninstallInventoryFile> additions = new(packages.Count);
        foreach (var package in packages)
        {
            ct.ThrowIfCancellationRequested();
            string filename = RequireInstalledFilename(package.Filename);
            string installedPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(verifiedGame.PatchPath, filename));
            // The prefix check is lexical; the ancestor walk then rejects links or junctions
            // between the patch folder and the file, which the lexical check cannot see.
            EnsureChildOf(verifiedGame.PatchPath, installedPath);
            EnsureNoReparseAncestors(verifiedGame.PatchPath, installedPath);
            // The target itself must be a regular file, not a folder or a link.
            if (!File.Exists(installedPath) || (File.GetAttributes(installedPath) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new IOException("Verified installed package is missing or unsafe: " + filename);

            await using FileStream stream = new(installedPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
            // Lowercase hex is required because loading accepts only 0-9 and a-f.
            string sha256 = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false)).ToLowerInvariant();
            // Made relative to the game root, not the patch folder, because NormalizeRelative
            // throws unless the result has the form mods/<patch>/<name>.wotmod.
            string relative = NormalizeRelative(System.IO.Path.GetRelativePath(verifiedGame.RootPath, installedPath));
            additions.Add(new UninstallInventoryFile(relative, sha256, IsSharedLibrary(filename)));
        }

        await WriteGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A missing file starts an empty document at the current schema; a corrupt one throws
            // and nothing is written.
            var document = await LoadAsync(ct).ConfigureAwait(false)
                           ?? new UninstallInventoryDocument(CurrentSchemaVersion, []);
            string root = NormalizeRoot(verifiedGame.RootPath);
            // Stored roots are normalized again so the lookup below matches despite trailing
            // separators.
            var installations = document.Installations
                .Select(item => new UninstallInventoryInstallation(NormalizeRoot(item.GameRoot), item.Files.ToArray(), item.Legacy))
                .ToList();
            int installationIndex = installations.FindIndex(item => PathComparer.Equals(item.GameRoot, root));
            var filesByPath = installationIndex < 0
                ? new Dictionary<string, UninstallInventoryFile>(PathComparer)
                : installations[installationIndex].Files.ToDictionary(file => file.RelativePath, PathComparer);
            // New entries replace recorded ones with the same path and older entries are kept; if
            // two packages yield one path, the later one wins.
            foreach (var addition in additions) filesByPath[addition.RelativePath] = addition;
            // Legacy is left at its default of false, so recording files for a legacy root turns
            // it into an itemized one; sorting keeps the output order stable.
            var updated = new UninstallInventoryInstallation(root, filesByPath.Values.OrderBy(file => file.RelativePath, PathComparer).ToArray());
            if (installationIndex >= 0) installations[installationIndex] = updated;
            else installations.Add(updated);
            var updatedDocument = new UninstallInventoryDocument(CurrentSchemaVersion, installations.OrderBy(item => item.GameRoot, PathComparer).ToArray());
            await WriteAtomicAsync(updatedDocument, ct).ConfigureAwait(false);
        }
        finally
        {
            WriteGate.Release();
        }
    }

    /// <summary>
    /// Replaces any existing record for the root with an empty legacy entry, discarding files
    /// recorded before.
    /// </summary>
    public async Task RecordLegacyAsync(GameInstallation game, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(game);
        ct.ThrowIfCancellationRequested();
        var verifiedGame = ValidateGame(game);
        string root = NormalizeRoot(verifiedGame.RootPath);
        await WriteGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var document = await LoadAsync(ct).ConfigureAwait(false)
                           ?? new UninstallInventoryDocument(CurrentSchemaVersion, []);
            var installations = document.Installations
                .Select(item => new UninstallInventoryInstallation(NormalizeRoot(item.GameRoot), item.Files.ToArray(), item.Legacy))
                .ToList();
            int index = installations.FindIndex(item => PathComparer.Equals(item.GameRoot, root));
            var legacy = new UninstallInventoryInstallation(root, [], true);
            if (index >= 0) installations[index] = legacy;
            else installations.Add(legacy);
            await WriteAtomicAsync(new(CurrentSchemaVersion, installations.OrderBy(item => item.GameRoot, PathComparer).ToArray()), ct).ConfigureAwait(false);
        }
        finally
        {
            WriteGate.Release();
        }
    }

    /// <summary>
    /// Takes no gate itself; the mutating methods call it while holding the gate. Returns null only
    /// when the file does not exist.
    /// </summary>
    public async Task<UninstallInventoryDocument?> LoadAsync(CancellationToken ct = default)
    {
        EnsureSafeStore();
        if (!File.Exists(Path)) return null;
        // Files over 16 MiB are refused before parsing.
        if (new FileInfo(Path).Length > 16 * 1024 * 1024) throw new InvalidDataException("installations.json is too large.");
        try
        {
            await using FileStream stream = new(Path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous | FileOptions.SequentialScan);
            // A JSON literal null yields null and is reported as empty; a zero-length file fails
            // parsing and is reported as corrupted.
            var document = await JsonSerializer.DeserializeAsync<UninstallInventoryDocument>(stream, JsonOptions, ct).ConfigureAwait(false)
                           ?? throw new InvalidDataException("installations.json is empty.");
            ValidateDocument(document);
            return document;
        }
        catch (JsonException error)
        {
            // Parse errors are rewrapped so callers see InvalidDataException for every bad-content
            // case, the same type ValidateDocument throws.
            throw new InvalidDataException("installations.json is corrupted.", error);
        }
    }

    /// <summary>
    /// Only the installation whose normalized root equals the game's root is filtered; others are
    /// written back unchanged, and the file is rewritten even if nothing was dropped.
    /// </summary>
    public async Task PruneMissingAsync(GameInstallation game, CancellationToken ct = default)
    {
        await WriteGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var document = await LoadAsync(ct).ConfigureAwait(false);
            if (document is null) return;
            // Each stored slash path is converted to the platform separator and joined to the
            // stored root; an entry survives only if File.Exists is true, so a path that is now a
            // folder is dropped.
            var installations = document.Installations.Select(item => PathComparer.Equals(NormalizeRoot(item.GameRoot), NormalizeRoot(game.RootPath))
                ? item with
                {
                    Files = item.Files.Where(file => File.Exists(System.IO.Path.Combine(item.GameRoot, file.RelativePath.Replace('/', System.IO.Path.DirectorySeparatorChar)))).ToArray()
                }
                : item).ToArray();
            await WriteAtomicAsync(document with { Installations = installations }, ct).ConfigureAwait(false);
        }
        finally
        {
            WriteGate.Release();
        }
    }

    /// <summary>
    /// Serializes to a uniquely named temporary file in the store folder and only then moves it
    /// over installations.json, so the target is replaced after the new content is fully written
    /// and flushed.
    /// </summary>
    private async Task WriteAtomicAsync(UninstallInventoryDocument document, CancellationToken ct)
    {
        EnsureSafeStore();
        Directory.CreateDirectory(_store.Root);
        string temporary = System.IO.Path.Combine(_store.Root, $".installations-{Guid.NewGuid():N}.tmp");
        try
        {
            // CreateNew never reuses an existing file, and WriteThrough asks the system to write
            // through its caches.
            await using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, document, JsonOptions, ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);
            }
            File.Move(temporary, Path, true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists; it is only left to
            // delete when serialization, flushing or the move failed or was cancelled.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Re-inspects the root and throws GameInstallationException if the normalized root or the full
    /// patch path differs from what the caller passed, so files are not recorded against a changed
    /// installation.
    /// </summary>
    private static GameInstallation ValidateGame(GameInstallation game)
    {
        var verified = GameInstallationService.Inspect(game.RootPath, true);
        if (!PathComparer.Equals(NormalizeRoot(verified.RootPath), NormalizeRoot(game.RootPath))
            || !PathComparer.Equals(System.IO.Path.GetFullPath(verified.PatchPath), System.IO.Path.GetFullPath(game.PatchPath)))
            throw new GameInstallationException("Папка гри або патча змінилася. Повторіть встановлення.");
        return verified;
    }

    /// <summary>
    /// Relative roots also throw, through NormalizeRoot; roots must be unique after normalization
    /// across the document, and file paths unique within one installation.
    /// </summary>
    private static void ValidateDocument(UninstallInventoryDocument document)
    {
        if (document.SchemaVersion != CurrentSchemaVersion || document.Installations is null)
            throw new InvalidDataException("Unsupported installations.json schema.");
        HashSet<string> roots = new(PathComparer);
        foreach (var installation in document.Installations)
        {
            if (installation is null || installation.Files is null || !roots.Add(NormalizeRoot(installation.GameRoot)))
                throw new InvalidDataException("installations.json has invalid installation records.");
            if (installation.Legacy && installation.Files.Count != 0)
                throw new InvalidDataException("Legacy inventory must not claim owned files.");
            HashSet<string> paths = new(PathComparer);
            foreach (var file in installation.Files)
            {
                // A path must already be in normalized form, so a stored backslash path fails the
                // ordinal comparison even though it would normalize; the hash must be 64 lowercase
                // hex characters.
                if (file is null || !file.RelativePath.Equals(NormalizeRelative(file.RelativePath), StringComparison.Ordinal)
                    || !paths.Add(file.RelativePath) || !IsHash(file.Sha256))
                    throw new InvalidDataException("installations.json has invalid file records.");
            }
        }
    }

    /// <summary>
    /// Accepts only a bare .wotmod name: a.wotmod passes, while sub/a.wotmod, C:a.wotmod or any
    /// name with invalid filename characters throws.
    /// </summary>
    private static string RequireInstalledFilename(string filename)
    {
        if (string.IsNullOrWhiteSpace(filename) || !filename.EndsWith(".wotmod", StringComparison.OrdinalIgnoreCase)
            || !System.IO.Path.GetFileName(filename).Equals(filename, StringComparison.Ordinal)
            || filename.Contains('/') || filename.Contains('\\') || filename.Contains(':')
            || filename.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
            throw new InvalidDataException("Prepared package has an unsafe installed filename.");
        return filename;
    }

    /// <summary>
    /// Requires an absolute path, resolves it and strips trailing separators: on Windows
    /// C:\Games\WoT\ becomes C:\Games\WoT. If stripping leaves nothing, as for / on Unix, the path
    /// root is returned instead.
    /// </summary>
    private static string NormalizeRoot(string root)
    {
        if (string.IsNullOrWhiteSpace(root) || !System.IO.Path.IsPathFullyQualified(root))
            throw new InvalidDataException("Inventory game root must be absolute.");
        string full = System.IO.Path.GetFullPath(root);
        string trimmed = full.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        return trimmed.Length == 0 ? System.IO.Path.GetPathRoot(full)! : trimmed;
    }

    /// <summary>
    /// Backslashes become slashes, then absolute paths, colons and empty, . or .. segments are
    /// rejected, which also rules out leading, trailing or doubled slashes. The path must start
    /// with mods/, end with .wotmod and have at least three segments whose second passes
    /// PatchDirectoryName.IsPatch: mods/a.wotmod has two segments and throws. Letter case is kept
    /// as given.
    /// </summary>
    private static string NormalizeRelative(string relative)
    {
        string value = relative?.Replace('\\', '/') ?? string.Empty;
        if (string.IsNullOrWhiteSpace(value) || System.IO.Path.IsPathFullyQualified(value) || value.Contains(':')
            || value.Split('/').Any(part => part is "" or "." or ".."))
            throw new InvalidDataException("Inventory file path must be a safe slash-separated relative path.");
        if (!value.StartsWith("mods/", StringComparison.OrdinalIgnoreCase) || !value.EndsWith(".wotmod", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Inventory file is outside a mods patch path.");
        var parts = value.Split('/');
        if (parts.Length < 3 || !PatchDirectoryName.IsPatch(parts[1]))
            throw new InvalidDataException("Inventory file does not identify a mods patch path.");
        return value;
    }

    private static void EnsureChildOf(string parent, string child)
    {
        // A separator is appended so a sibling such as ...\patch2\a.wotmod does not pass as inside
        // ...\patch; the child must already be a full path.
        string expectedParent = System.IO.Path.GetFullPath(parent).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
        if (!child.StartsWith(expectedParent, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Installed package is outside the selected patch.");
    }

    /// <summary>
    /// Walks up from the file's folder, checking each folder for a reparse flag before comparing it
    /// to root, so root itself is checked too. The comparison is on exact strings ignoring case, so
    /// root must be spelled as GetDirectoryName yields it; reaching the filesystem root without a
    /// match throws.
    /// </summary>
    private static void EnsureNoReparseAncestors(string root, string path)
    {
        string? current = System.IO.Path.GetDirectoryName(path);
        while (current is not null)
        {
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Installed package path contains a link or junction.");
            if (PathComparer.Equals(current, root)) return;
            current = System.IO.Path.GetDirectoryName(current);
        }
        throw new InvalidDataException("Installed package does not have the patch as an ancestor.");
    }

    /// <summary>
    /// Walks from installations.json up to the filesystem root and rejects a link at any existing
    /// level, including the file itself; levels that do not exist yet are skipped so a first write
    /// can create them.
    /// </summary>
    private void EnsureSafeStore()
    {
        string? current = System.IO.Path.GetFullPath(Path);
        while (current is not null)
        {
            if (File.Exists(current) || Directory.Exists(current))
            {
                const FileAttributes forbidden = FileAttributes.ReparsePoint;
                if ((File.GetAttributes(current) & forbidden) != 0)
                    throw new IOException("Uninstall inventory path contains a link or junction.");
            }
            current = System.IO.Path.GetDirectoryName(current);
        }
    }

    private static bool IsSharedLibrary(string filename) => SharedLibraryNames.Any(pattern => pattern.IsMatch(filename));

    /// <summary>
    /// Accepts exactly 64 characters from 0-9 and a-f; uppercase hex fails.
    /// </summary>
    private static bool IsHash(string value) => value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
