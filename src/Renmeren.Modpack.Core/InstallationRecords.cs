namespace Renmeren.Modpack.Core;

/// <summary>Місце, потрібне плану на одному томі, і вільне на ньому під час планування.</summary>
public sealed record InstallationVolume(string Root, long RequiredBytes, long AvailableBytes);

/// <summary>Перевірений файл попереднього патча, який можна перенести замість завантаження.</summary>
public sealed record ReusablePackage(CatalogMod Mod, string SourcePath, string Sha256, long Size);

/// <summary>Файл попереднього патча, записаний у квитанції встановлення.</summary>
public sealed record PreviousOwnedFile(string Path, string Sha256);

/// <summary>Файл квитанції; шлях відносно кореня гри, наприклад "mods/1.2.0/x.wotmod".</summary>
public sealed record UninstallInventoryFile(string RelativePath, string Sha256, bool SharedLibrary = false);

/// <summary>Розмір папки реплеїв клієнта.</summary>
public sealed record ReplayScan(long TotalBytes);

public sealed class ReplayScanner
{
    public Task<ReplayScan> ScanAsync(GameInstallation game, CancellationToken ct = default) => Task.Run(() =>
    {
        ArgumentNullException.ThrowIfNull(game);
        var replays = Path.Combine(game.RootPath, "replays");
        long total = 0;
        foreach (var file in GamePathSafety.FilesWithoutFollowingLinks(replays))
        {
            ct.ThrowIfCancellationRequested();
            total += file.Length;
        }
        return new ReplayScan(total);
    }, ct);
}

/// <summary>Порівнює версії патчів число за числом: 1.9 &lt; 1.10, а 1.15 і 1.15.0 рівні.</summary>
public sealed class PatchVersionComparer : IComparer<string?>
{
    public static PatchVersionComparer Instance { get; } = new();

    public int Compare(string? x, string? y)
    {
        if (x is null || y is null) return x is null ? y is null ? 0 : -1 : 1;
        var left = x.Split('.');
        var right = y.Split('.');
        for (var i = 0; i < Math.Max(left.Length, right.Length); i++)
        {
            var a = i < left.Length ? left[i].TrimStart('0') : "";
            var b = i < right.Length ? right[i].TrimStart('0') : "";
            // Leading zeros are dropped, so a longer digit string is the larger number.
            var result = a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
            if (result != 0) return Math.Sign(result);
        }
        return 0;
    }
}

/// <summary>Перевіряє папку патча перед встановленням.</summary>
public static class TargetFolderValidator
{
    /// <summary>Повертає повний шлях існуючої папки патча клієнта або кидає виняток.</summary>
    public static Task<string> ValidateAsync(string patchPath, CancellationToken ct = default) => Task.Run(() =>
    {
        if (string.IsNullOrWhiteSpace(patchPath) || !Path.IsPathFullyQualified(patchPath))
            throw new GameInstallationException("Оберіть папку патча клієнта World of Tanks.");
        var full = Path.GetFullPath(patchPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var mods = Path.GetDirectoryName(full);
        if (!Directory.Exists(full) || !PatchDirectoryName.IsPatch(Path.GetFileName(full))
            || mods is null || !string.Equals(Path.GetFileName(mods), "mods", StringComparison.OrdinalIgnoreCase))
            throw new GameInstallationException("Папка встановлення не є папкою патча в mods клієнта.");
        ct.ThrowIfCancellationRequested();
        GameInstallationService.Inspect(Path.GetDirectoryName(mods)!, true);
        GamePathSafety.EnsureNoReparseAncestors(full);
        return full;
    }, ct);
}
