/*
 * Validates a World of Tanks client folder and picks its current patch folder. Inspect needs a
 * fully qualified path to a folder holding game_info.xml or WorldOfTanks.exe, and it rejects
 * reparse points among that folder's ancestors. It then reads the optional HD/SD client type and
 * calls ResolvePatch, which selects the highest versioned subfolder of mods. If that lookup fails
 * and the caller allows it, the error is reported in PatchError instead of being thrown.
 * CheckNotRunning works separately: on Windows it looks at WorldOfTanks processes and throws if
 * one runs from this client, or if any runs when anyClient is set.
 */
using System.Diagnostics;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Renmeren.Modpack.Core;

/// <summary>Перевірка WoT-клієнта: шлях до гри та поточна папка патча для mod_factory.</summary>
public static class GameInstallationService
{
    /// <summary>
    /// Caps both the file length in bytes and the characters the reader accepts.
    /// </summary>
    private const long MaxGameInfoBytes = 64 * 1024;

    /// <summary>
    /// Returns "HD" or "SD" in that exact casing, otherwise null. A missing, oversized, malformed
    /// or ambiguous file gives null, and the caught I/O, access, XML and argument errors also give
    /// null, so the client type never blocks inspection.
    /// </summary>
    private static string? ReadClientType(string root)
    {
        try
        {
            var path = Path.Combine(root, "game_info.xml"); var info = new FileInfo(path);
            if (!info.Exists || info.Length > MaxGameInfoBytes) return null;

            // DTDs are prohibited and no resolver is set, so no external content is fetched.
            // Comments and processing instructions are dropped before the element checks.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
                MaxCharactersInDocument = MaxGameInfoBytes, IgnoreComments = true, IgnoreProcessingInstructions = true };
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096,
                FileOptions.SequentialScan);
            using var reader = XmlReader.Create(stream, settings);
            var document = XDocument.Load(reader);
            var protocol = document.Root;
            // Only LocalName is compared, so any namespace prefix is ignored.
            if (protocol is null || !protocol.Name.LocalName.Equals("protocol", StringComparison.OrdinalIgnoreCase))
                return null;
            // Take(2) is enough to tell exactly one game element from several. Zero or two or more
            // matches give null.
            var games = protocol.Elements().Where(element =>
                element.Name.LocalName.Equals("game", StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
            if (games.Length != 1) return null;
            var clients = games[0].Elements().Where(element =>
                element.Name.LocalName.Equals("client_type", StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
            // client_type must occur once and hold only text.
            if (clients.Length != 1 || clients[0].HasElements) return null;
            var value = clients[0].Value.Trim();
            // For example " hd " trims to "hd" and comes back as "HD". Any other value comes back
            // as null.
            return value.Equals("HD", StringComparison.OrdinalIgnoreCase) ? "HD"
                : value.Equals("SD", StringComparison.OrdinalIgnoreCase) ? "SD" : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or XmlException or ArgumentException)
        { return null; }
    }

    private static GameInstallation ResolvePatch(string root)
    {
        var modsPath = Path.Combine(root, "mods");
        if (!Directory.Exists(modsPath))
            throw new GameInstallationException("Клієнт знайдено, але в його папці немає mods.");
        // Reparse points above mods are rejected before its subfolders are listed.
        GamePathSafety.EnsureNoReparseAncestors(modsPath);

        // Keeps only subfolders whose name yields a version and sorts them ascending with
        // PatchVersionComparer, so the last entry is the highest.
        var versions = Directory.EnumerateDirectories(modsPath)
            .Select(path => new { Path = path, Name = System.IO.Path.GetFileName(path),
                Version = PatchDirectoryName.Version(System.IO.Path.GetFileName(path)) })
            .Where(item => item.Version is not null)
            .OrderBy(item => item.Version, PatchVersionComparer.Instance)
            .ToArray();

        if (versions.Length == 0)
            throw new GameInstallationException("Клієнт знайдено, але в mods немає папки версії патча. Підтримуються числові версії та Common Test.");
        var selected = versions[^1];
        // If any other folder compares equal to the highest version, no single patch can be
        // chosen, so this throws.
        if (versions.Count(item => PatchVersionComparer.Instance.Compare(item.Version, selected.Version) == 0) > 1)
            throw new GameInstallationException("Клієнт знайдено, але в mods є кілька папок однакової останньої версії. Неможливо однозначно обрати патч.");
        GamePathSafety.EnsureNoReparseAncestors(selected.Path);

        // PatchVersion is the value from PatchDirectoryName.Version, not the raw folder name.
        return new GameInstallation(root, selected.Path, selected.Version);
    }

    /// <summary>
    /// Перевіряє папку клієнта та знаходить поточну папку патча. Без requireModsDirectory помилку
    /// патча повертає як PatchError з порожніми полями патча.
    /// </summary>
    public static GameInstallation Inspect(string root, bool requireModsDirectory = true)
    {
        // Rejects null, blank and relative input before GetFullPath, so a path relative to the
        // working directory is never used.
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root))
            throw new GameInstallationException("Шлях до клієнта гри має бути повним.");
        // As in GameDiscovery, a trailing separator is dropped but a root such as "/" or "D:\"
        // keeps its own.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (!IsClientRoot(full))
            throw new GameInstallationException("У вибраній папці не знайдено клієнт World of Tanks.");
        GamePathSafety.EnsureNoReparseAncestors(full);
        // The client type is read before patch resolution, so it is kept even when only PatchError
        // is returned.
        var clientType = ReadClientType(full);
        try
        {
            return ResolvePatch(full) with { ClientType = clientType };
        }
        catch (GameInstallationException error) when (!requireModsDirectory)
        {
            // Only GameInstallationException is caught, and only when mods is optional. Patch
            // fields are empty strings and RootPath is the normalized path.
            return new GameInstallation(full, "", "") { PatchError = error.Message, ClientType = clientType };
        }
    }

    /// <summary>Корінь клієнта містить game_info.xml або виконуваний файл гри.</summary>
    internal static bool IsClientRoot(string path) =>
        File.Exists(Path.Combine(path, "game_info.xml")) || File.Exists(Path.Combine(path, "WorldOfTanks.exe"))
        || File.Exists(Path.Combine(path, "win64", "WorldOfTanks.exe"));

    /// <summary>Перевіряє, що WorldOfTanks.exe з цього клієнта зараз не запущений.</summary>
    public static void CheckNotRunning(GameInstallation installation, bool anyClient = false)
    {
        ArgumentNullException.ThrowIfNull(installation);
        // Outside Windows no check is made and the method returns.
        if (!OperatingSystem.IsWindows()) return;
        var processes = Process.GetProcessesByName("WorldOfTanks");
        // Every process handle is disposed, even when the check throws.
        try { CheckProcessesNotRunning(installation, anyClient, processes); }
        finally { foreach (var process in processes) process.Dispose(); }
    }

    private static void CheckProcessesNotRunning(GameInstallation installation, bool anyClient,
        IEnumerable<Process> processes)
    {
        // Both locations where IsClientRoot accepts the executable, as full paths compared
        // case-insensitively.
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Path.GetFullPath(Path.Combine(installation.RootPath, "WorldOfTanks.exe")),
            Path.GetFullPath(Path.Combine(installation.RootPath, "win64", "WorldOfTanks.exe"))
        };
        foreach (var process in processes)
        {
            string path;
            try
            {
                // Refresh updates HasExited, which otherwise may be a cached value.
                process.Refresh();
                if (process.HasExited) continue;
                // A missing module or file name is turned into InvalidOperationException so it
                // takes the same catch path.
                path = Path.GetFullPath(process.MainModule?.FileName ?? throw new InvalidOperationException());
            }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception
                or InvalidOperationException or NotSupportedException)
            {
                // A process that exited during the read is ignored. One whose path cannot be read
                // blocks the operation instead of being treated as absent.
                if (process.HasExited) continue;
                throw new GameInstallationException("Не вдалося перевірити, чи запущено World of Tanks. Закрийте клієнт гри та повторіть спробу.", exception);
            }
            // With anyClient set, any live WorldOfTanks process blocks; otherwise only one whose
            // executable path matches this client. The PID goes into the inner exception.
            if (!process.HasExited && (anyClient || roots.Contains(path))) throw new RunningGameException(
                anyClient
                    ? "Закрийте всі клієнти World of Tanks перед встановленням, оновленням або очищенням модів: їхні конфігурації у AppData спільні. Потім повторіть спробу."
                    : "Закрийте вибраний клієнт World of Tanks перед встановленням, оновленням або очищенням модів. Потім повторіть спробу.",
                new InvalidOperationException($"WorldOfTanks process PID={process.Id} is still running."));
        }
    }
}
