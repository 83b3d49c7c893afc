namespace Renmeren.Modpack.Core;

/// <summary>Порівнює встановлені пакети папки патча з каталогом.</summary>
public static class InstalledUpdate
{
    /// <summary>Чи лежить хоч один .wotmod безпосередньо в папці.</summary>
    public static bool HasPackages(string path) =>
        Directory.Exists(path) && Directory.EnumerateFiles(path, "*.wotmod").Any();

    /// <summary>
    /// A .wotmod belongs to a package when it has the package's file name, starts with its key
    /// followed by '_' or '-', or is named &lt;key&gt;.wotmod. A package is an update unless its only
    /// installed file is the catalog's file with the catalog's SHA-256 directly in the patch folder.
    /// Recognised files in subfolders count only with allowMisplaced; without it they are warnings.
    /// </summary>
    public static async Task<InstalledUpdateScan> ScanAsync(string patchPath, IReadOnlyList<CatalogPackage> packages,
        CancellationToken ct = default, bool allowMisplaced = false)
    {
        var root = Path.GetFullPath(patchPath);
        GamePathSafety.EnsureNoReparseAncestors(root);
        var warnings = new List<string>();
        var found = new Dictionary<CatalogPackage, List<(string Path, string? Sha256, bool Direct)>>();
        var hasMods = false;
        var recognized = 0;
        foreach (var file in GamePathSafety.FilesWithoutFollowingLinks(root)
                     .Where(f => f.Extension.Equals(".wotmod", StringComparison.OrdinalIgnoreCase)))
        {
            ct.ThrowIfCancellationRequested();
            var direct = InstallationPlanner.Same(file.DirectoryName!, root);
            hasMods |= direct;
            if (Owner(file.Name, packages) is not { } package) continue;
            if (!direct && !allowMisplaced)
            {
                warnings.Add($"Файл {Path.GetRelativePath(root, file.FullName)} лежить у вкладеній папці.");
                continue;
            }
            string? sha = null;
            try
            {
                sha = await OnDemandUpdate.HashAsync(file.FullName, ct).ConfigureAwait(false);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                warnings.Add($"Не вдалося прочитати {file.Name}: {error.Message}");
            }
            recognized++;
            if (!found.TryGetValue(package, out var list)) found[package] = list = [];
            list.Add((file.FullName, sha, direct));
        }
        var updates = packages.Where(found.ContainsKey)
            .Where(package => found[package] is not [var only]
                || !only.Direct
                || !string.Equals(Path.GetFileName(only.Path), package.Filename, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(only.Sha256, package.Sha256, StringComparison.OrdinalIgnoreCase))
            .Select(package => new InstalledUpdateItem(package, [.. found[package].Select(item => item.Path)]))
            .ToArray();
        return new InstalledUpdateScan(hasMods, updates, warnings, recognized);
    }

    /// <summary>The exact file name wins; otherwise the longest matching key.</summary>
    private static CatalogPackage? Owner(string name, IReadOnlyList<CatalogPackage> packages) =>
        packages.FirstOrDefault(p => string.Equals(p.Filename, name, StringComparison.OrdinalIgnoreCase))
        ?? packages.Where(p => p.ModKey.Length > 0 && name.Length > p.ModKey.Length
                               && name.StartsWith(p.ModKey, StringComparison.OrdinalIgnoreCase)
                               && (name[p.ModKey.Length] is '_' or '-'
                                   || name.AsSpan(p.ModKey.Length).Equals(".wotmod", StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(p => p.ModKey.Length).FirstOrDefault();
}
