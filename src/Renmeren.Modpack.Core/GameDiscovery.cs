/*
 * Finds game clients registered with Game Center in its Standard and Steam kinds, and turns
 * folders into installation records. FindAsync reads both data roots on a worker thread. Each
 * small file under apps and each working_dir in preferences.xml becomes a candidate path, keyed
 * without case. GameInstallationService.Inspect then checks every candidate and drops those that
 * fail. Results are sorted by OrderInstallations. The registration kept on each installation later
 * lets FindLauncherFor locate the matching wgc.exe. Unreadable files and directories are skipped
 * rather than failing the search.
 */
using System.Xml;
using System.Xml.Linq;

namespace Renmeren.Modpack.Core;

public static class GameDiscovery
{
    public static Task<IReadOnlyList<GameInstallation>> FindAsync(
        string? savedRoot,
        CancellationToken token = default,
        string? wgcDataRoot = null,
        string? steamWgcDataRoot = null)
        => Task.Run<IReadOnlyList<GameInstallation>>(() =>
        {
            // The standard root defaults to a folder under the common application data folder. The
            // Steam root defaults to a "GameCenter for Steam" folder beside it.
            var standardRoot = wgcDataRoot ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Wargaming.net",
                "GameCenter");
            var steamRoot = steamWgcDataRoot ?? Path.Combine(
                Path.GetDirectoryName(Path.GetFullPath(standardRoot))!,
                "GameCenter for Steam");
            var candidates = new Dictionary<string, GameCenterRegistration>(
                StringComparer.OrdinalIgnoreCase);
            // Standard is read before Steam, and later registrations overwrite earlier ones, so a
            // client listed by both keeps the Steam registration.
            foreach (var registration in new[]
                     {
                         new GameCenterRegistration(GameCenterKind.Standard, standardRoot),
                         new GameCenterRegistration(GameCenterKind.Steam, steamRoot)
                     })
            {
                token.ThrowIfCancellationRequested();
                ReadRegisteredClients(registration, candidates, token);
            }

            var discovered = new Dictionary<string, GameInstallation>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var (candidateRoot, registration) in candidates)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    // Candidates are inspected without requiring a mods folder, and the
                    // registration that found the path is attached to the result.
                    var installation = GameInstallationService.Inspect(candidateRoot, requireModsDirectory: false) with
                    {
                        LauncherRegistration = registration
                    };
                    // When two candidates inspect to the same RootPath (compared without case),
                    // the first one added is kept.
                    discovered.TryAdd(installation.RootPath, installation);
                }
                catch (Exception exception) when (
                    exception is IOException or UnauthorizedAccessException or ArgumentException)
                {
                }
            }

            return OrderInstallations(discovered.Values);
        }, token);

    /// <summary>Клієнт, коренем якого є папка або один з її предків; інакше null.</summary>
    public static GameInstallation? TryResolve(string folder, bool allowPortableFallback)
    {
        // Only fully qualified paths are tried. The loop walks from the folder up through each
        // parent until GetDirectoryName returns null above the root, and returns the first client
        // root it finds.
        if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathFullyQualified(folder)) return null;
        for (var current = Path.GetFullPath(folder); current is not null; current = Path.GetDirectoryName(current))
            if (GameInstallationService.IsClientRoot(current))
                return CreateFromRoot(current);
        // The fallback inspects the folder exactly as passed, not any of its parents.
        return allowPortableFallback ? CreateFromRoot(folder) : null;
    }

    /// <summary>Папка як клієнт; якщо це не клієнт або патч не визначено, причина стоїть у PatchError.</summary>
    public static GameInstallation CreateFromRoot(string root)
    {
        try
        {
            return GameInstallationService.Inspect(root, requireModsDirectory: false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return new GameInstallation(Path.GetFullPath(root), "", "") { PatchError = error.Message };
        }
    }

    private static void ReadRegisteredClients(
        GameCenterRegistration registration,
        IDictionary<string, GameCenterRegistration> candidates,
        CancellationToken token)
    {
        // Each file of at most 32 KiB under apps is read whole, and its entire content is treated
        // as one path.
        foreach (var file in RegisteredFiles(Path.Combine(registration.DataRoot, "apps"), token))
        {
            token.ThrowIfCancellationRequested();
            try
            {
                if (new FileInfo(file).Length <= 32 * 1024)
                {
                    Add(File.ReadAllText(file), candidates, registration);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
        // The data root itself is always scanned. A fully qualified path in data\wgc_path.dat adds
        // a second one, and the case-insensitive set reads a root named twice only once.
        var dataRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { registration.DataRoot };
        var configuredRootFile = Path.Combine(registration.DataRoot, "data", "wgc_path.dat");
        try
        {
            if (File.Exists(configuredRootFile) && new FileInfo(configuredRootFile).Length <= 32 * 1024)
            {
                var configured = CleanPath(File.ReadAllText(configuredRootFile));
                if (Path.IsPathFullyQualified(configured)) dataRoots.Add(configured);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        foreach (var dataRoot in dataRoots)
        {
            token.ThrowIfCancellationRequested();
            foreach (var path in ReadPreferencePaths(Path.Combine(dataRoot, "preferences.xml")))
            {
                Add(path, candidates, registration);
            }
        }
    }

    public static GameCenterLauncher? FindLauncherFor(
        GameInstallation? selected,
        IReadOnlyList<GameInstallation> discovered)
    {
        if (selected is null) return null;
        // The installation's own registration wins. Otherwise, the discovered entry with the same
        // root path, compared without case, supplies it.
        var registration = selected.LauncherRegistration
                         ?? discovered.FirstOrDefault(game => string.Equals(
                             game.RootPath,
                             selected.RootPath,
                             StringComparison.OrdinalIgnoreCase))?.LauncherRegistration;
        if (registration is null) return null;
        var executable = FindGameCenterExecutable(registration.DataRoot);
        return executable is null ? null : new GameCenterLauncher(registration.Kind, executable);
    }

    /// <summary>
    /// False sorts before true. Clients whose patch folder name IsCommonTest rejects come first,
    /// then those without PatchError, then the rest by root path ignoring case.
    /// </summary>
    public static IReadOnlyList<GameInstallation> OrderInstallations(IEnumerable<GameInstallation> games)
        => games
            .OrderBy(g => PatchDirectoryName.IsCommonTest(Path.GetFileName(g.PatchPath)))
            .ThenBy(g => g.PatchError is not null)
            .ThenBy(g => g.RootPath, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// A saved root matching an entry (compared without case) wins, searched in the list's own
    /// order. Otherwise the result is the first entry in sorted order, or null for an empty list.
    /// </summary>
    public static GameInstallation? SelectInitial(
        IReadOnlyList<GameInstallation> games,
        string? savedRoot)
        => games.FirstOrDefault(g => string.Equals(
               g.RootPath,
               savedRoot,
               StringComparison.OrdinalIgnoreCase))
           ?? OrderInstallations(games).FirstOrDefault();

    /// <summary>
    /// Locate Wargaming Game Center's executable using its wgc_path.dat record or its data root.
    /// Returns null if the install record is missing or the file has been removed.
    /// </summary>
    public static string? FindGameCenterExecutable(string? wgcDataRoot = null)
    {
        var root = wgcDataRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Wargaming.net", "GameCenter");
        var pathFile = Path.Combine(root, "data", "wgc_path.dat");
        try
        {
            // The directory named in wgc_path.dat is preferred, and wgc.exe directly in the data
            // root is the fallback. Any IO, access or path error yields null.
            if (File.Exists(pathFile) && new FileInfo(pathFile).Length <= 32 * 1024)
            {
                var directory = CleanPath(File.ReadAllText(pathFile));
                if (Path.IsPathFullyQualified(directory))
                {
                    var candidate = Path.Combine(directory, "wgc.exe");
                    if (File.Exists(candidate)) return candidate;
                }
            }

            var executable = Path.Combine(root, "wgc.exe");
            return Path.IsPathFullyQualified(executable) && File.Exists(executable)
                ? executable
                : null;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Strips byte order marks, NULs, whitespace and double quotes from both ends, and null becomes
    /// empty. For example, a quoted path followed by a line break comes back with neither quotes
    /// nor break.
    /// </summary>
    private static string CleanPath(string value) =>
        (value ?? "").Trim('\uFEFF', '\0', ' ', '\t', '\r', '\n', '"');


    /// <summary>
    /// Lazily yields files under root in no fixed order, using an explicit stack instead of
    /// recursion. Reparse points such as symlinks and junctions are neither followed nor yielded,
    /// which keeps link loops out of the walk. Unreadable entries are skipped.
    /// </summary>
    private static IEnumerable<string> RegisteredFiles(string root, CancellationToken token)
    {
        if (!Directory.Exists(root)) yield break;
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.TryPop(out var directory))
        {
            token.ThrowIfCancellationRequested();
            string[] entries;
            try
            {
                // This check on each popped directory also covers root itself.
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) continue;
                entries = Directory.GetFileSystemEntries(directory);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var entry in entries)
            {
                token.ThrowIfCancellationRequested();
                FileAttributes attributes;
                try
                {
                    attributes = File.GetAttributes(entry);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    continue;
                }
                if ((attributes & FileAttributes.ReparsePoint) != 0) continue;
                if ((attributes & FileAttributes.Directory) != 0) pending.Push(entry);
                else yield return entry;
            }
        }
    }

    public static IReadOnlyList<string> ReadPreferencePaths(string file)
    {
        try
        {
            // A missing file, or one larger than 4 MiB, gives an empty list.
            if (!File.Exists(file) || new FileInfo(file).Length > 4L * 1024 * 1024)
                return Array.Empty<string>();
            // DTDs are refused and no external resource is resolved. A DTD, more than 4 Mi
            // characters or malformed XML raises XmlException, which yields an empty list.
            using var reader = XmlReader.Create(file, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 4L * 1024 * 1024
            });
            // Elements are matched by local name, so any XML namespace is ignored. Only
            // working_dir children of games_manager/games/game count, and their values are
            // cleaned, kept only if non-empty and deduplicated without case.
            return XDocument.Load(reader)
                .Descendants()
                .Where(e => e.Name.LocalName == "game"
                         && e.Parent?.Name.LocalName == "games"
                         && e.Parent?.Parent?.Name.LocalName == "games_manager")
                .SelectMany(e => e.Elements().Where(child => child.Name.LocalName == "working_dir"))
                .Select(child => CleanPath(child.Value))
                .Where(path => !string.IsNullOrEmpty(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or XmlException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Empty or relative values are ignored. A later call for the same normalized path replaces the
    /// stored registration.
    /// </summary>
    private static void Add(
        string value,
        IDictionary<string, GameCenterRegistration> candidates,
        GameCenterRegistration registration)
    {
        var path = CleanPath(value);
        if (string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path))
        {
            return;
        }

        try
        {
            // Normalizes the path and strips a trailing separator so "D:\Game\" and "D:\Game" share
            // one key; a drive root such as "D:\" keeps its separator.
            path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException)
        {
            return;
        }

        candidates[path] = registration;
    }
}

/// <summary>
/// Records which Game Center kind registered a client and the data root it was read from.
/// </summary>
public sealed record GameCenterRegistration(GameCenterKind Kind, string DataRoot);
