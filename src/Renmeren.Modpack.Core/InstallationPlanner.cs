/*
 * Builds an installation plan for a set of catalog mods. It first collects `.wotmod` files that
 * the uninstall inventory records under older patch folders; these become backup candidates. When
 * reuse is allowed and the current patch folder is empty or will be cleaned, it hash-matches
 * candidates from the newest older patch against each mod's package. Mods with no match are
 * counted toward disk space per volume, split between the patch folder and the download cache.
 * File hashes are memoized per path by length and write time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Renmeren.Modpack.Core;

public static class InstallationPlanner
{
    /// <summary>
    /// Keyed by full path text, case-insensitive; shared across calls and threads.
    /// </summary>
    private static readonly ConcurrentDictionary<string, HashMemo> Hashes=new(StringComparer.OrdinalIgnoreCase);
    private sealed record HashMemo(long Length,long Modified,string Hash);
    public static async Task<InstallationPlan> BuildAsync(GameInstallation game,IReadOnlyList<CatalogMod> mods,SelectionStore store,bool reuse,CancellationToken ct=default)=>await BuildAsync(game,mods,store,reuse,false,ct).ConfigureAwait(false);
    public static async Task<InstallationPlan> BuildAsync(GameInstallation game,IReadOnlyList<CatalogMod> mods,SelectionStore store,bool reuse,bool freshHashes,CancellationToken ct=default,bool willCleanCurrent=false,long serviceBytes=0)
    {
        ct.ThrowIfCancellationRequested();
        // Re-inspects the game root so the plan is not built against a patch folder that has since
        // changed.
        if(!Same(GameInstallationService.Inspect(game.RootPath,true).PatchPath,game.PatchPath))throw new IOException("Папка поточного патча змінилася. Оберіть клієнт повторно.");
        var inventory=await new UninstallInventory(store).LoadAsync(ct).ConfigureAwait(false);
        var recorded=inventory?.Installations.SingleOrDefault(i=>Same(i.GameRoot,game.RootPath));
        var backups=new List<PreviousOwnedFile>();
        // Only non-legacy records are scanned. A recorded file is kept only if it still exists
        // under an older patch folder and that folder holds no recovery journal. It keeps the
        // SHA-256 from the inventory, which is verified later.
        if(recorded?.Legacy==false)foreach(var file in recorded.Files){ct.ThrowIfCancellationRequested();var path=Path.GetFullPath(Path.Combine(game.RootPath,file.RelativePath.Replace('/',Path.DirectorySeparatorChar)));if(TryOlderPath(game,path,out _)){EnsureSafePath(path);if(File.Exists(path)&&!File.Exists(Path.Combine(game.RootPath,"mods",GetPatch(game,path),InstallRecovery.JournalFilename)))backups.Add(new(path,file.Sha256));}}
        GamePathSafety.EnsureNoReparseTree(game.PatchPath);
        var currentEmpty=!Directory.EnumerateFiles(game.PatchPath,"*",SearchOption.AllDirectories).Any(p=>p.EndsWith(".wotmod",StringComparison.OrdinalIgnoreCase));
        // Picks the highest-versioned older patch among the candidates, or null when there are
        // none.
        var sourcePatch=backups.Select(p=>GetPatch(game,p.Path)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p=>PatchDirectoryName.Version(p),PatchVersionComparer.Instance).LastOrDefault();
        // Reuse needs a source patch and a current folder that is free of `.wotmod` files now or
        // will be cleaned.
        var sourceCanCleanCurrent=(currentEmpty||willCleanCurrent)&&sourcePatch!=null;
        var needsCache=reuse&&sourceCanCleanCurrent;
        var reusable=new List<ReusablePackage>();
        // Each mod claims at most one candidate, and each candidate serves at most one mod.
        // Packages without a valid hash, a positive size or a safe filename are skipped here but
        // still go through the checks below.
        if(needsCache)foreach(var mod in mods){var package=mod.Package??throw new InvalidDataException("Мод не містить файла для встановлення.");if(!IsSha(package.Sha256)||package.Size is not >0||!SafeName(package.Filename))continue;foreach(var candidate in backups.Where(p=>string.Equals(GetPatch(game,p.Path),sourcePatch,StringComparison.OrdinalIgnoreCase)&&p.Sha256.Equals(package.Sha256,StringComparison.OrdinalIgnoreCase))){if(reusable.Any(m=>Same(m.SourcePath,candidate.Path)))continue;if(await MatchesAsync(candidate.Path,package.Sha256,package.Size,freshHashes,ct).ConfigureAwait(false)){reusable.Add(new(mod,candidate.Path,package.Sha256,package.Size.Value));break;}}}
        var requirements=new Dictionary<string,long>(StringComparer.OrdinalIgnoreCase);long download=0;long cacheBytes=0;var sizes=true;
        // Sums bytes per volume root, so paths on the same drive share one total; `checked` throws
        // on overflow instead of wrapping.
        void Add(string path,long bytes){var root=VolumeRoot(path);requirements[root]=checked(requirements.GetValueOrDefault(root)+bytes);}
        var reusableKeys=reusable.Select(f=>f.Mod.ModKey).ToHashSet(StringComparer.Ordinal);
        foreach(var mod in mods)
        {
            ct.ThrowIfCancellationRequested();
            var package=mod.Package??throw new InvalidDataException("Мод не містить файла для встановлення.");
            if(!SafeName(package.Filename))throw new InvalidDataException("Некоректне ім’я файла мода.");
            // An unknown or non-positive size clears `sizes` and leaves the mod out of every
            // total. A reused mod still counts toward `download` but needs no new space.
            if(package.Size is not >0){sizes=false;continue;}var size=package.Size.Value;download=checked(download+size);if(reusableKeys.Contains(mod.ModKey))continue;
            // Example: mods of 100 and 50 bytes, the first reused and the second not cached, with
            // the patch folder and store on one drive. The drive needs 50 + 50 = 100 bytes, while
            // download is 150 and cacheBytes is 50. A cached file without its `.json` sidecar
            // counts as uncached.
            Add(game.PatchPath,size);var cache=CachePath(store,package);if(cache is null||!await MatchesAsync(cache,package.Sha256,package.Size,freshHashes,ct).ConfigureAwait(false)||!File.Exists(Path.ChangeExtension(cache,".json"))){Add(store.Root,size);cacheBytes=checked(cacheBytes+size);}
        }
        if(serviceBytes<0)throw new ArgumentOutOfRangeException(nameof(serviceBytes));
        // Service bytes are only reserved when there is something to install.
        if(mods.Count>0&&serviceBytes>0)Add(store.Root,serviceBytes);
        var volumes=requirements.Select(v=>new InstallationVolume(v.Key,v.Value,AvailableBytes(v.Key))).ToArray();
        return new(game,mods,reusable,backups,sourcePatch,sourceCanCleanCurrent,sizes,download,reusable.Sum(m=>m.Size),volumes.Sum(v=>v.RequiredBytes),cacheBytes,volumes);
    }
    internal static string? CachePath(SelectionStore store,CatalogPackage package)
    {
        // Only absolute https URLs get a cache slot; the caller treats null as not cached.
        if(!Uri.TryCreate(package.DownloadUrl,UriKind.Absolute,out var uri)||uri.Scheme!="https")return null;
        // Hashing the URL, version and expected hash together gives a different cache file
        // whenever any of them changes.
        var bytes=System.Text.Encoding.UTF8.GetBytes(uri.AbsoluteUri+"\n"+package.Version+"\n"+package.Sha256);
        var key=Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        return Path.Combine(store.DownloadsPath,key+".wotmod");
    }
    internal static async Task<bool> MatchesAsync(string path,string? sha,long? size,bool fresh,CancellationToken ct)
    {
        // The reparse-point check runs before any file access, and an invalid expected hash fails
        // without reading the file.
        if(!IsSha(sha))return false;EnsureSafePath(path);
        // The size is only compared when a positive size is given.
        var info=new FileInfo(path);if(!info.Exists||size is >0&&size!=info.Length)return false;
        // A memo is reused only while length and last-write ticks both match; `fresh` forces a
        // rehash.
        if(!fresh&&Hashes.TryGetValue(path,out var memo)&&memo.Length==info.Length&&memo.Modified==info.LastWriteTimeUtc.Ticks)return memo.Hash.Equals(sha,StringComparison.OrdinalIgnoreCase);
        await using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,81920,FileOptions.SequentialScan|FileOptions.Asynchronous);
        var result=Convert.ToHexString(await SHA256.HashDataAsync(stream,ct).ConfigureAwait(false));
        // The memo is emptied wholesale once it grows past 512 entries. The entry stores the real
        // hash, so the same file can later be checked against a different expected value.
        if(Hashes.Count>512)Hashes.Clear();Hashes[path]=new(info.Length,info.LastWriteTimeUtc.Ticks,result);
        return result.Equals(sha,StringComparison.OrdinalIgnoreCase);
    }
    internal static void EnsureSafePath(string path)
    {
        // Walks from the path up to the root. Missing components are ignored, but any existing
        // reparse point throws.
        for(var dir=new DirectoryInfo(Path.GetFullPath(path));dir!=null;dir=dir.Parent)
            try{if((File.GetAttributes(dir.FullName)&FileAttributes.ReparsePoint)!=0)throw new IOException("Шлях містить посилання або junction.");}
            catch(FileNotFoundException){}catch(DirectoryNotFoundException){}
    }
    internal static bool TryOlderPath(GameInstallation game,string path,out string patch)
    {
        patch="";var relative=Path.GetRelativePath(game.RootPath,path).Replace('\\','/').Split('/');
        if(relative.Length<3||relative[0]!="mods"||relative.Any(p=>p is ""or"."or"..")||!PatchDirectoryName.IsPatch(relative[1])||!path.EndsWith(".wotmod",StringComparison.OrdinalIgnoreCase))return false;
        // True only when the patch version is strictly lower than the current patch folder's
        // version.
        patch=relative[1];return PatchVersionComparer.Instance.Compare(PatchDirectoryName.Version(patch),PatchDirectoryName.Version(Path.GetFileName(game.PatchPath)))<0;
    }
    /// <summary>
    /// Assumes the path lies under `mods/&lt;patch&gt;`; callers only pass paths that already
    /// passed `TryOlderPath`.
    /// </summary>
    internal static string GetPatch(GameInstallation game,string path)=>Path.GetRelativePath(game.RootPath,path).Replace('\\','/').Split('/')[1];
    /// <summary>
    /// Allows a bare `.wotmod` filename only, with no directory part, separators or colon.
    /// </summary>
    internal static bool SafeName(string name)=>!string.IsNullOrEmpty(name)&&name==Path.GetFileName(name)&&!name.Contains('/')&&!name.Contains('\\')&&!name.Contains(':')&&name.EndsWith(".wotmod",StringComparison.OrdinalIgnoreCase);
    internal static bool IsSha(string? sha)=>sha?.Length==64&&sha.All(Uri.IsHexDigit);
    /// <summary>
    /// Compares full paths case-insensitively and ignores one trailing separator style.
    /// </summary>
    internal static bool Same(string a,string b)=>string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase);
    internal static string VolumeRoot(string path)=>DiskSpace.VolumeRoot(path);
    internal static long AvailableBytes(string root)=>DiskSpace.AvailableBytes(root);
}
