namespace Renmeren.Modpack.Core;

/// <summary>Перевірки шляхів гри: жодних посилань, перетинів зі сховищем і вкладених клієнтів.</summary>
public static class GamePathSafety
{
    public static bool IsReparsePoint(string path) =>
        (File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    /// <summary>Шлях і всі його існуючі предки не можуть бути посиланнями чи junction.</summary>
    public static void EnsureNoReparseAncestors(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
            if (IsReparsePoint(current))
                throw new IOException("Шлях гри містить посилання або junction.");
    }

    /// <summary>Ні папка, ні її предки, ні будь-що всередині не можуть бути посиланнями.</summary>
    public static void EnsureNoReparseTree(string root)
    {
        EnsureNoReparseAncestors(root);
        if (!Directory.Exists(root)) return;
        foreach (var entry in Entries(root))
            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Папка гри містить посилання або junction.");
    }

    /// <summary>Ціль очищення не може збігатися зі сховищем модпака, містити його чи лежати в ньому.</summary>
    public static void RejectOverlap(string target, string protectedPath)
    {
        string Normal(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        var a = Normal(target);
        var b = Normal(protectedPath);
        if (a.StartsWith(b, StringComparison.OrdinalIgnoreCase) || b.StartsWith(a, StringComparison.OrdinalIgnoreCase))
            throw new GameInstallationException("Папка гри перетинається зі службовою папкою модпака. Операцію зупинено.");
    }

    /// <summary>Ціль очищення не може містити іншого клієнта гри.</summary>
    public static void RejectNestedGame(string target)
    {
        foreach (var directory in Entries(target).OfType<DirectoryInfo>().Select(d => d.FullName).Prepend(target))
            if (GameInstallationService.IsClientRoot(directory))
                throw new GameInstallationException("Папка для очищення містить клієнт гри. Операцію зупинено.");
    }

    /// <summary>Файли *.log у папці клієнта, без переходу за посиланнями.</summary>
    public static IReadOnlyList<string> FindLogs(string root) =>
        [.. FilesWithoutFollowingLinks(root)
            .Where(file => file.Extension.Equals(".log", StringComparison.OrdinalIgnoreCase))
            .Select(file => file.FullName).Order(StringComparer.OrdinalIgnoreCase)];

    public static int CountFilesWithoutFollowingLinks(string root) => FilesWithoutFollowingLinks(root).Count();

    /// <summary>Видаляє вміст папки, залишаючи саму папку; посилання видаляються, а не проходяться.</summary>
    public static CleanupResult EmptyDirectory(string root, CancellationToken ct = default)
    {
        int files = 0, directories = 0;
        void Empty(DirectoryInfo directory)
        {
            foreach (var entry in directory.EnumerateFileSystemInfos())
            {
                ct.ThrowIfCancellationRequested();
                if (entry is DirectoryInfo child && (child.Attributes & FileAttributes.ReparsePoint) == 0)
                {
                    Empty(child);
                    child.Delete();
                    directories++;
                }
                else
                {
                    if (entry is DirectoryInfo link) link.Delete(); else entry.Delete();
                    files++;
                }
            }
        }
        Empty(new DirectoryInfo(root));
        return new CleanupResult(files, directories);
    }

    internal static IEnumerable<FileInfo> FilesWithoutFollowingLinks(string root) =>
        Entries(root).OfType<FileInfo>().Where(file => (file.Attributes & FileAttributes.ReparsePoint) == 0);

    /// <summary>Every entry below the root, depth first; linked folders are listed but not entered.</summary>
    private static IEnumerable<FileSystemInfo> Entries(string root)
    {
        if (!Directory.Exists(root) || IsReparsePoint(root)) yield break;
        var pending = new Stack<DirectoryInfo>([new DirectoryInfo(root)]);
        while (pending.TryPop(out var directory))
            foreach (var entry in directory.EnumerateFileSystemInfos())
            {
                yield return entry;
                if (entry is DirectoryInfo child && (entry.Attributes & FileAttributes.ReparsePoint) == 0) pending.Push(child);
            }
    }
}
