/*
 * Keeps a size-capped on-disk cache of media bytes under one root folder. An in-memory map from
 * URL to entry is saved as index.json, and each entry points at a blob named by its digest.
 * ConfigureAsync sets the active catalog, and GetAsync serves only assets that equal a catalog
 * record. GetAsync loads the folder lazily on first use and tries the stored blob under a one-slot
 * semaphore, then downloads without the lock and retakes it to store the result. If the folder
 * can't be used, storage turns off and downloads are returned unsaved, while least-recently-used
 * entries are evicted to fit the cap.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Renmeren.Modpack.Core;

// One local blob per content hash. Every published URL keeps its own HTTP validators,
// while the repository deletes only blobs unreferenced by the active catalog.
public sealed partial class PersistentMediaCache : IDisposable
{
    /// <summary>
    /// 100 MiB (100 × 1024 × 1024), a cap that covers the blobs plus the space reserved for the
    /// index.
    /// </summary>
    public const long DefaultMaximumBytes = 104857600L;

    /// <summary>
    /// A lowercase 64-digit hex SHA-256 digest, the only form accepted for blob names and catalog
    /// hashes, so callers' hashes are lowered first.
    /// </summary>
    private static readonly Regex Hash = new("^[a-f0-9]{64}$", RegexOptions.Compiled);
    private readonly string _root;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly long _maximumDataBytes;
    /// <summary>
    /// Largest index.json accepted on load or save; twice this is kept out of the data cap, since
    /// the temporary and final index both exist during a save.
    /// </summary>
    private readonly int _indexBudget;
    private readonly Action<Exception>? _onError;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _files = new(StringComparer.Ordinal);
    /// <summary>
    /// Hash-less URLs whose stored copy a download has confirmed since the last ConfigureAsync;
    /// these are served from disk without another request.
    /// </summary>
    private readonly HashSet<string> _remoteChecked = new(StringComparer.Ordinal);
    /// <summary>
    /// Normalized catalog assets by URL, replaced as a whole by ConfigureAsync.
    /// </summary>
    private Dictionary<string, MediaAsset> _active = new(StringComparer.Ordinal);
    /// <summary>
    /// Set after the first load attempt even when it failed, so the folder is scanned at most once
    /// per instance.
    /// </summary>
    private bool _initialized;
    private bool _storageReady;
    /// <summary>
    /// Sum of the sizes in _files, which MakeSpace and GetAsync compare with _maximumDataBytes.
    /// </summary>
    private long _bytes;

    public PersistentMediaCache(string root, HttpClient? http = null,
        long maximumBytes = DefaultMaximumBytes, Action<Exception>? onError = null)
    {
        // Below 4096 bytes the reserved index space would leave too little room for data.
        if (maximumBytes < 4096L)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        }
        _root = Path.GetFullPath(root);
        _http = http ?? new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        // Records whether the client was created here, so Dispose releases only that client and
        // never a caller's.
        _ownsHttp = http is null;
        // With the default cap the budget is min(262144, 13107200) = 262144, so data gets
        // 104857600 − 524288 = 104333312 bytes; with 4096 it is 512, leaving 3072.
        _indexBudget = (int)Math.Min(256L * 1024L, maximumBytes / 8);
        _maximumDataBytes = maximumBytes - 2L * _indexBudget;
        _onError = onError;
    }

    public async Task ConfigureAsync(IEnumerable<MediaAsset> assets, CancellationToken ct = default)
    {
        // Duplicate URLs keep their first asset, and an invalid one throws here before the gate is
        // taken, leaving the previous catalog in place.
        var active = assets.GroupBy(static a => a.Url, StringComparer.Ordinal)
            .ToDictionary(static g => g.Key, static g => Normalize(g.First()), StringComparer.Ordinal);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _active = active;
            await InitializeAsync(ct).ConfigureAwait(false);
            // Iterates a snapshot so entries can be removed; an entry survives only if its URL is
            // still listed with the same expected hash and size.
            foreach (var kvp in _entries.ToArray())
            {
                if (!active.TryGetValue(kvp.Key, out var asset) || !Matches(kvp.Value, asset)) _entries.Remove(kvp.Key);
            }
            // Hash-less URLs must be confirmed by a download again under the new catalog.
            _remoteChecked.Clear();
            PruneUnreferenced();
            await SaveIndexAsync(ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Works in three steps: a locked read of the stored blob, an unlocked download, and a locked
    /// store, with the catalog checked again after the download.
    /// </summary>
    public async Task<byte[]> GetAsync(MediaAsset asset, int maximumFileBytes, CancellationToken ct = default)
    {
        asset = Normalize(asset);
        Entry? cachedEntry = null;
        byte[]? cached = null;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await InitializeAsync(ct).ConfigureAwait(false);
            // Compares whole records, so a request with a different size or hash for a catalog URL
            // is rejected.
            EnsureActive(asset);
            if (_entries.TryGetValue(asset.Url, out var entry) && Matches(entry, asset))
            {
                try
                {
                    var path = FilePath(entry.Sha256);
                    // Checks the length before reading, so an oversized file is never loaded into
                    // memory.
                    if (new FileInfo(path).Length > maximumFileBytes) throw new InvalidDataException("Медіафайл завеликий.");
                    var data = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
                    Verify(data, entry.Sha256, entry.Size, maximumFileBytes);
                    Verify(data, asset.Sha256, asset.Size, maximumFileBytes);
                    // Refreshes the timestamp that MakeSpace sorts by, keeping recently served
                    // blobs longest.
                    entry.LastUsed = DateTimeOffset.UtcNow.UtcTicks;
                    // A catalog hash proves the content, and a confirmed URL needs no new request;
                    // any other hit passes its bytes and entry to DownloadAsync below.
                    if (asset.Sha256 is not null || _remoteChecked.Contains(asset.Url))
                    {
                        await SaveIndexAsync(ct).ConfigureAwait(false);
                        return data;
                    }
                    cachedEntry = entry; cached = data;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or CryptographicException or InvalidDataException)
                {
                    Report(ex);
                    // A damaged or mismatching blob is forgotten and then fetched again below. Its file
                    // goes too, even while another URL still references it, so the download is
                    // written anew instead of being matched to the known bad file by its name.
                    _entries.Remove(asset.Url);
                    _remoteChecked.Remove(asset.Url);
                    RemoveFile(entry.Sha256 + ".bin");
                    PruneUnreferenced();
                }
            }
        }
        finally { _gate.Release(); }

        // Runs outside the gate so a slow transfer doesn't block other calls; the digest is
        // computed outside it too.
        var downloaded = await DownloadAsync(asset, maximumFileBytes, cachedEntry, cached, ct)
            .ConfigureAwait(false);
        var digest = Convert.ToHexString(SHA256.HashData(downloaded.Bytes)).ToLowerInvariant();

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The catalog may have changed during the download; bytes for an asset no longer
            // active are returned but not stored.
            if (!_active.TryGetValue(asset.Url, out var current) || current != asset)
                return downloaded.Bytes;
            if (asset.Sha256 is null) _remoteChecked.Add(asset.Url);
            if (!_storageReady) return downloaded.Bytes;
            try
            {
                var filename = digest + ".bin";
                // Another URL may already have stored identical bytes, in which case only the
                // entry is written.
                if (!_files.ContainsKey(filename))
                {
                    MakeSpace(downloaded.Bytes.Length);
                    // If eviction couldn't free enough room, the bytes are returned uncached.
                    if (_bytes + downloaded.Bytes.Length > _maximumDataBytes) return downloaded.Bytes;
                    // Writing to a random .part name and then moving it means a .bin name never
                    // holds a partial write, and leftover .part files are deleted on the next
                    // load.
                    var temp = Path.Combine(_root, Guid.NewGuid().ToString("N") + ".part");
                    try
                    {
                        await File.WriteAllBytesAsync(temp, downloaded.Bytes, ct).ConfigureAwait(false);
                        File.Move(temp, FilePath(digest), true);
                    }
                    finally { TryDelete(temp); }
                    _files[filename] = downloaded.Bytes.Length;
                    _bytes += downloaded.Bytes.Length;
                }
                // Replaces any earlier entry for the URL; ExpectedSha256 keeps the catalog hash
                // that Matches compares on later lookups.
                _entries[asset.Url] = new Entry
                {
                    Sha256 = digest, ExpectedSha256 = asset.Sha256,
                    Size = downloaded.Bytes.Length,
                    ETag = downloaded.ETag, LastModified = downloaded.LastModified,
                    LastUsed = DateTimeOffset.UtcNow.UtcTicks
                };
                // Deletes the blob a replaced entry used when no other URL refers to it.
                PruneUnreferenced();
                await SaveIndexAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Report(ex); }
            return downloaded.Bytes;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Drops the URL's mapping, deleting its blob only when no other URL shares it, so the next
    /// GetAsync downloads again.
    /// </summary>
    public async Task InvalidateAsync(string url, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _entries.Remove(url);
            _remoteChecked.Remove(url);
            PruneUnreferenced();
            await SaveIndexAsync(ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    private async Task InitializeAsync(CancellationToken ct)
    {
        if (_initialized) return;
        _entries.Clear(); _files.Clear(); _bytes = 0;
        try
        {
            // Checked both before and after creation, since creating the folder can add path
            // components that didn't exist before.
            EnsureSafePath(_root);
            Directory.CreateDirectory(_root);
            EnsureSafePath(_root);
            foreach (var path in Directory.EnumerateFiles(_root))
            {
                // A link inside the folder aborts the load, which turns storage off for this
                // instance.
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Посилання в папці кешу медіа заборонені.");
                var name = Path.GetFileName(path);
                // Only digest-named blobs are counted toward _bytes; other files are left alone
                // and uncounted.
                if (name.EndsWith(".bin", StringComparison.Ordinal) &&
                    Hash.IsMatch(name[..^4]))
                {
                    var size = new FileInfo(path).Length;
                    _files[name] = size; _bytes += size;
                }
                else if (name.EndsWith(".part", StringComparison.Ordinal) ||
                    name == "index.json.tmp") TryDelete(path);
            }
            var indexPath = Path.Combine(_root, "index.json");
            EnsureSafePath(indexPath);
            // An oversized index is ignored, so every blob becomes unreferenced and is pruned
            // below.
            if (File.Exists(indexPath) && new FileInfo(indexPath).Length <= _indexBudget)
            {
                try
                {
                    var parsed = JsonSerializer.Deserialize<Dictionary<string, Entry>>(
                        await File.ReadAllBytesAsync(indexPath, ct).ConfigureAwait(false));
                    if (parsed is not null)
                    {
                        // An entry is kept only with a valid digest, a positive size, an existing
                        // blob and an absolute HTTPS URL.
                        foreach (var pair in parsed)
                            if (pair.Value is { Sha256: not null } value && Hash.IsMatch(value.Sha256) &&
                                value.Size > 0 &&
                                _files.ContainsKey(value.Sha256 + ".bin") &&
                                Uri.TryCreate(pair.Key, UriKind.Absolute, out var uri) &&
                                uri.Scheme == "https")
                                _entries[pair.Key] = value;
                    }
                }
                catch (JsonException ex) { Report(ex); }
            }
            _storageReady = true;
            // Evicting with nothing incoming brings an over-cap folder under _maximumDataBytes,
            // for example after the cap was lowered.
            PruneUnreferenced(); MakeSpace(0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Any I/O failure leaves the cache memory-only, with downloads returned unsaved.
            Report(ex); _entries.Clear(); _files.Clear(); _bytes = 0; _storageReady = false;
        }
        _initialized = true;
    }

    /// <summary>
    /// Blank hashes become null and others are lowercased, so record equality and Matches compare
    /// one form; for example, an uppercase digest becomes its lowercase copy.
    /// </summary>
    private static MediaAsset Normalize(MediaAsset asset)
    {
        if (!Uri.TryCreate(asset.Url, UriKind.Absolute, out var uri) || uri.Scheme != "https")
            throw new InvalidDataException("Медіа має використовувати HTTPS.");
        var hash = string.IsNullOrWhiteSpace(asset.Sha256) ? null : asset.Sha256.ToLowerInvariant();
        if (hash is not null && !Hash.IsMatch(hash))
            throw new InvalidDataException("Некоректна контрольна сума медіа.");
        if (asset.Size is <= 0) throw new InvalidDataException("Некоректний розмір медіа.");
        return asset with { Sha256 = hash };
    }

    private void EnsureActive(MediaAsset asset)
    {
        if (!_active.TryGetValue(asset.Url, out var current) || current != asset)
            throw new InvalidDataException("Медіафайл більше не належить поточному каталогу.");
    }

    private static bool Matches(Entry entry, MediaAsset asset)
    {
        // A null expected hash matches only another null.
        if (entry.ExpectedSha256 != asset.Sha256) return false;
        // The size must match only when the catalog gives one.
        return asset.Size is not { } size || entry.Size == size;
    }

    private string FilePath(string digest)
    {
        // Restricting names to a digest keeps every blob path directly inside the root.
        if (!Hash.IsMatch(digest)) throw new InvalidDataException("Некоректний шлях кешу медіа.");
        var path = Path.Combine(_root, digest + ".bin"); EnsureSafePath(path); return path;
    }

    private static void EnsureSafePath(string path)
    {
        // Walks every ancestor up to the filesystem root, rejecting any link or junction along the
        // way.
        for (var item = new DirectoryInfo(Path.GetFullPath(path)); item is not null; item = item.Parent)
        {
            try
            {
                if ((File.GetAttributes(item.FullName) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Посилання в шляху кешу медіа заборонені.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    private static void Verify(byte[] bytes, string? hash, long? size, int maximum)
    {
        // Empty data is rejected even when no size is known.
        if (bytes.Length == 0 || bytes.Length > maximum || size is { } && bytes.Length != size)
            throw new InvalidDataException("Розмір медіа відрізняється від каталогу.");
        // Hex case is ignored, so uppercase output matches a lowercase hash.
        if (hash is not null && !Convert.ToHexString(SHA256.HashData(bytes)).Equals(hash, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("Контрольна сума медіа відрізняється від очікуваної.");
    }

    private void PruneUnreferenced()
    {
        if (!_storageReady) return;
        var referenced = _entries.Values.Select(static e => e.Sha256 + ".bin")
            .ToHashSet(StringComparer.Ordinal);
        foreach (var name in _files.Keys.ToArray())
            if (!referenced.Contains(name)) RemoveFile(name);
    }

    private void MakeSpace(long incoming)
    {
        // Oldest first; since pruning frees a blob only once no URL uses it, several entries may
        // go before _bytes drops, and none go when already under the cap.
        foreach (var entry in _entries.OrderBy(static p => p.Value.LastUsed).ToArray())
        {
            if (_bytes + incoming <= _maximumDataBytes) break;
            _entries.Remove(entry.Key); PruneUnreferenced();
        }
    }

    private void RemoveFile(string name)
    {
        try
        {
            File.Delete(Path.Combine(_root, name));
            // The total drops only after a successful delete, so a file that couldn't be deleted
            // still counts.
            if (_files.Remove(name, out var size)) _bytes -= size;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Report(ex); }
    }

    private async Task SaveIndexAsync(CancellationToken ct)
    {
        if (!_storageReady) return;
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(_entries);
            // An oversized index is reported and the previous index.json stays.
            if (bytes.Length > _indexBudget) throw new IOException("Індекс кешу медіа завеликий.");
            var temporary = Path.Combine(_root, "index.json.tmp");
            EnsureSafePath(temporary);
            EnsureSafePath(Path.Combine(_root, "index.json"));
            // The temporary file is written in full before it replaces index.json, so a failed
            // write leaves the old index intact.
            await File.WriteAllBytesAsync(temporary, bytes, ct).ConfigureAwait(false);
            File.Move(temporary, Path.Combine(_root, "index.json"), true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Report(ex); }
    }

    private void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Report(ex); }
    }

    private void Report(Exception error) => _onError?.Invoke(error);

    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
    }

    /// <summary>
    /// Sha256 is the digest of the stored bytes, ExpectedSha256 is the catalog hash at store time,
    /// and LastUsed holds UTC ticks.
    /// </summary>
    private sealed class Entry
    {
        public string Sha256 { get; set; } = "";
        public string? ExpectedSha256 { get; set; }
        public long Size { get; set; }
        public string? ETag { get; set; }
        public DateTimeOffset? LastModified { get; set; }
        public long LastUsed { get; set; }
    }

    /// <summary>
    /// Body and response validators from one download, stored with the new entry.
    /// </summary>
    private sealed record Download(byte[] Bytes, string? ETag, DateTimeOffset? LastModified);
}
