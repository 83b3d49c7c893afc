/*
 * Loads mod screenshots and plays audio previews, fetching the bytes through a
 * PersistentMediaCache. Image bytes are kept in an in-memory cache with a total size limit.
 * Requests for the same image share one fetch task, and at most two fetches run at once. Audio is
 * written to a temporary file under the "previews" folder and played through a PlaybackSession. A
 * generation counter and a linked cancellation source let Stop cancel a play that is still
 * downloading. Shared state is read and changed under _gate, and Dispose stops playback before
 * cancelling the lifetime token that the fetches use.
 */
using System.Net.Http;
using Renmeren.Modpack.Core;

namespace Renmeren.Modpack.Desktop.Services;

internal sealed class MediaService : IDisposable
{
    /// <summary>
    /// Per-asset limit passed to the persistent cache for one image, 12 MiB; audio gets 32 MiB.
    /// </summary>
    private const int ImageLimit = 12 * 1024 * 1024;
    private const int AudioLimit = 32 * 1024 * 1024;
    /// <summary>
    /// Total bytes kept in _imageCache, 28 MiB; a single image above this is still returned but
    /// never stored.
    /// </summary>
    private const long ImageCacheLimit = 28 * 1024 * 1024;
    private readonly object _gate = new();
    /// <summary>
    /// The client has no timeout of its own and is shared with the persistent cache.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Image fetches are shared between callers, so they use this token rather than any caller's;
    /// only Dispose cancels it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly SemaphoreSlim _imageFetchSlots = new(2, 2);
    private readonly Dictionary<string, byte[]> _imageCache = new(StringComparer.Ordinal);
    /// <summary>
    /// In-flight fetches, keyed like _imageCache, so simultaneous requests for one asset wait on a
    /// single download.
    /// </summary>
    private readonly Dictionary<string, Task<byte[]>> _imageFetches = new(StringComparer.Ordinal);
    private readonly string _root;
    private readonly PersistentMediaCache _cache;
    private long _cachedImageBytes;
    /// <summary>
    /// Incremented by every Stop; PlayAsync compares its snapshot to find out whether a newer Stop
    /// or Play happened while it was awaiting.
    /// </summary>
    private int _generation;
    private int _volume = 25;
    private PlaybackSession? _audio;
    /// <summary>
    /// Linked source of the play call still downloading, kept so Stop can cancel it.
    /// </summary>
    private CancellationTokenSource? _playRequest;
    public MediaService(string root)
    {
        _root = Path.Combine(root, "previews");
        _cache = new PersistentMediaCache(Path.Combine(root, "media"), _http, PersistentMediaCache.DefaultMaximumBytes, error => InstallerLog.Error("media-cache", error));
    }
    /// <summary>
    /// Registers every screenshot and audio preview of every mod with the persistent cache, then
    /// empties the in-memory image cache. Fetches already running are not cleared and still store
    /// their result when they finish.
    /// </summary>
    public async Task UpdateCatalogAsync(CatalogDocument catalog, CancellationToken token)
    {
        await _cache.ConfigureAsync(catalog.Mods.SelectMany(mod => mod.Screenshots.Select(image => image.AsAsset()).Concat(mod.AudioPreviews.Select(audio => audio.AsAsset()))), token);
        lock (_gate)
        {
            _imageCache.Clear();
            _cachedImageBytes = 0;
        }
    }
    /// <summary>
    /// URL, hash and size joined by newlines, so the same URL with a different hash or size is a
    /// separate entry.
    /// </summary>
    private static string CacheKey(MediaAsset asset)
        => asset.Url + "\n" + asset.Sha256 + "\n" + asset.Size;
    public int Volume { get { lock (_gate) return _volume; } set
        {
            if (value is < 0 or > 100) throw new ArgumentOutOfRangeException(nameof(value));
            // Also applied to the live session, so the change is heard at once.
            lock (_gate) { _volume = value; _audio?.SetVolume(value); }
        } }
    public async Task<Avalonia.Media.Imaging.Bitmap> ImageAsync(MediaAsset asset, CancellationToken token)
    {
        byte[] data = await GetImageBytesAsync(asset, token);
        // Read-only stream over the cached array, so decoding cannot change bytes that other
        // callers share.
        using var stream = new MemoryStream(data, writable: false);
        return new Avalonia.Media.Imaging.Bitmap(stream);
    }
    /// <summary>
    /// Warms the cache and ignores every failure, cancellation included; fetch errors are already
    /// logged by ObserveImageFailureAsync.
    /// </summary>
    public async Task PrefetchImageAsync(MediaAsset asset, CancellationToken token)
    {
        try
        {
            await GetImageBytesAsync(asset, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch
        {
        }
    }
    /// <summary>
    /// The cache lookup and the join-or-start step happen under one lock, so two callers cannot
    /// start the same download. WaitAsync lets each caller stop waiting on its own token without
    /// cancelling the shared fetch.
    /// </summary>
    private Task<byte[]> GetImageBytesAsync(MediaAsset asset, CancellationToken token)
    {
        var key = CacheKey(asset);
        Task<byte[]> fetch;
        lock (_gate)
        {
            if (_imageCache.TryGetValue(key, out var cached)) return Task.FromResult(cached);
            if (!_imageFetches.TryGetValue(key, out fetch!))
            {
                fetch = FetchAndCacheImageAsync(asset);
                _imageFetches.Add(key, fetch);
                // Observes the shared task once, so a failure is logged even when every caller has
                // stopped waiting.
                _ = ObserveImageFailureAsync(fetch);
            }
        }
        return fetch.WaitAsync(token);
    }
    private async Task<byte[]> FetchAndCacheImageAsync(MediaAsset asset)
    {
        // Yields first, so the finally that removes the key runs only after the caller has added
        // the task under the lock. If the fetch completed synchronously, the removal would come
        // before the add and leave a finished task in _imageFetches.
        await Task.Yield();
        // A cancelled WaitAsync holds no slot, so the finally releases only after a successful
        // wait.
        bool slotAcquired = false;
        try
        {
            await _imageFetchSlots.WaitAsync(_lifetime.Token);
            slotAcquired = true;
            byte[] data = await _cache.GetAsync(asset, ImageLimit, _lifetime.Token);
            lock (_gate) AddImageToCache(CacheKey(asset), data);
            return data;
        }
        finally
        {
            if (slotAcquired) _imageFetchSlots.Release();
            // Removed after success and after failure alike, so a failed asset is fetched again on
            // the next request.
            lock (_gate) _imageFetches.Remove(CacheKey(asset));
        }
    }
    private static async Task ObserveImageFailureAsync(Task<byte[]> fetch)
    {
        try
        {
            await fetch;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            InstallerLog.Error("image-fetch", error);
        }
    }
    /// <summary>
    /// Caller holds _gate. Evicts the first key the dictionary enumerates until the new data fits.
    /// Example: with 20 MiB cached and a 10 MiB image, the loop runs while 20 + 10 &gt; 28 and
    /// keeps evicting until at most 18 MiB remain.
    /// </summary>
    private void AddImageToCache(string key, byte[] data)
    {
        if (data.Length > ImageCacheLimit) return;
        while (_cachedImageBytes + data.Length > ImageCacheLimit && _imageCache.Count != 0)
        {
            string? evict = null;
            foreach (var candidate in _imageCache.Keys)
            {
                evict = candidate;
                break;
            }
            if (evict is null) break;
            _cachedImageBytes -= _imageCache[evict].Length;
            _imageCache.Remove(evict);
        }
        _imageCache[key] = data;
        _cachedImageBytes += data.Length;
    }
    /// <summary>
    /// Windows only. Stops current playback, downloads the audio, copies it to a uniquely named
    /// temporary file and starts a session. The session is started only if no Stop happened since
    /// this call began.
    /// </summary>
    public async Task PlayAsync(MediaAsset asset, CancellationToken token)
    {
        if (!OperatingSystem.IsWindows()) throw new InvalidOperationException("Аудіоперевірка доступна у Windows.");
        Stop();
        // Taken after this call's own Stop, so only later Stop calls change it.
        int generation = _generation;
        // Linked so the caller's token, Dispose, or Stop through _playRequest can each cancel the
        // download.
        var requestSource = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        var request = requestSource.Token;
        lock (_gate) _playRequest = requestSource;
        string? localPath = null;
        try
        {
            // Only the URL path is used, so ".../clip.MP3?x=1" gives ".mp3".
            string extension = Path.GetExtension(new Uri(asset.Url).AbsolutePath).ToLowerInvariant();
            if (extension is not (".wav" or ".mp3")) throw new InvalidOperationException("Непідтримуваний аудіоформат.");
            byte[] data = await _cache.GetAsync(asset, AudioLimit, request);
            request.ThrowIfCancellationRequested();
            Directory.CreateDirectory(_root);
            localPath = Path.Combine(_root, Guid.NewGuid().ToString("N") + extension);
            await File.WriteAllBytesAsync(localPath, data, request);
            request.ThrowIfCancellationRequested();
            PlaybackSession session;
            lock (_gate)
            {
                // Checked under the same lock Stop uses: either Stop already bumped the generation
                // and this throws, or Stop runs later and finds the session in _audio.
                if (generation != _generation || request.IsCancellationRequested) throw new OperationCanceledException(request);
                session = new PlaybackSession(localPath, _volume, OnPlaybackStopped);
                _audio = session;
                // From here the session's Dispose deletes the file, so the finally must not.
                localPath = null; // ownership transferred
            }
            session.Play();
        }
        catch
        {
            // Stops only if no newer Stop or Play has run, so a failing older request cannot stop
            // a newer one.
            if (generation == _generation) Stop();
            throw;
        }
        finally
        {
            // Cleared only if still this request; Stop may already have taken and disposed it.
            lock (_gate) if (_playRequest == requestSource) _playRequest = null;
            requestSource.Dispose();
            if (localPath is not null) TryDelete(localPath);
        }
    }
    /// <summary>
    /// Under the lock, bumps the generation and takes the pending request and the session.
    /// Cancelling and disposing them happens outside the lock.
    /// </summary>
    public void Stop()
    {
        PlaybackSession? audio;
        CancellationTokenSource? request;
        lock (_gate) { _generation++; request = _playRequest; _playRequest = null; audio = _audio; _audio = null; }
        if (request is not null)
        {
            // The source may already be disposed by the finally in PlayAsync.
            try { request.Cancel(); } catch (ObjectDisposedException) { }
            try { request.Dispose(); } catch (ObjectDisposedException) { }
        }
        audio?.Dispose();
    }
    /// <summary>
    /// Raised when NAudio playback ends. Clears _audio only if it still holds this session, so an
    /// older session ending cannot drop a newer one.
    /// </summary>
    private void OnPlaybackStopped(PlaybackSession session)
    {
        lock (_gate) if (ReferenceEquals(_audio, session)) _audio = null;
        session.Dispose();
    }
    /// <summary>
    /// Stop comes before cancelling _lifetime; the cache and client are disposed only after their
    /// users are cancelled.
    /// </summary>
    public void Dispose() { Stop(); _lifetime.Cancel(); _cache.Dispose(); _http.Dispose(); _lifetime.Dispose(); }
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            InstallerLog.Error("audio-cleanup", error);
        }
    }

    /// <summary>
    /// Owns the file reader, the output device and the temporary file, which Dispose deletes.
    /// </summary>
    private sealed class PlaybackSession : IDisposable
    {
        private readonly string _path;
        private readonly NAudio.Wave.AudioFileReader _reader;
        private readonly NAudio.Wave.WaveOutEvent _output;
        private readonly Action<PlaybackSession> _stopped;
        private int _disposed;

        /// <summary>
        /// If device setup fails, disposes what it created and rethrows; the file then stays with
        /// PlayAsync, which deletes it.
        /// </summary>
        public PlaybackSession(string path, int volume, Action<PlaybackSession> stopped)
        {
            _path = path;
            _stopped = stopped;
            // Maps 0–100 to 0.0–1.0, for example 25 to 0.25.
            var reader = new NAudio.Wave.AudioFileReader(path) { Volume = volume / 100f };
            NAudio.Wave.WaveOutEvent? output = null;
            try
            {
                output = new NAudio.Wave.WaveOutEvent();
                output.Init(reader);
                _reader = reader;
                _output = output;
                _output.PlaybackStopped += OnStopped;
            }
            catch
            {
                output?.Dispose();
                reader.Dispose();
                throw;
            }
        }

        public void Play() => _output.Play();

        public void SetVolume(int volume) => _reader.Volume = volume / 100f;

        public void Dispose()
        {
            // Runs once even when Stop and the stopped callback dispose at the same time.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            // Unsubscribed first, so no stop callback reaches the service once disposal has begun.
            _output.PlaybackStopped -= OnStopped;
            _output.Dispose();
            _reader.Dispose();
            TryDelete(_path);
        }

        private void OnStopped(object? sender, NAudio.Wave.StoppedEventArgs args)
        {
            if (args.Exception is not null) InstallerLog.Error("audio-playback", args.Exception);
            try
            {
                // Errors from the owner's handler are logged rather than thrown back into NAudio's
                // event.
                _stopped(this);
            }
            catch (Exception error)
            {
                InstallerLog.Error("audio-stop", error);
            }
        }
    }
}
