/*
 * Fetches one media asset for PersistentMediaCache and revalidates a cached copy with HTTP
 * validators instead of downloading it again; a fresh body is size-capped and verified before it
 * is returned with its new validators.
 */
using System.Net;
using System.Net.Http.Headers;

namespace Renmeren.Modpack.Core;

public sealed partial class PersistentMediaCache
{
    /// <summary>
    /// Conditional GET with the cached entry's validators: a 304 hands the cached bytes back. A
    /// fresh body is read up to maximumFileBytes and checked against the asset.
    /// </summary>
    private async Task<Download> DownloadAsync(MediaAsset asset, int maximumFileBytes, Entry? cachedEntry,
        byte[]? cached, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, asset.Url);
        // Validators are sent only when both the entry and its bytes exist, because a 304 can be
        // answered only from those bytes.
        if (cachedEntry is not null && cached is not null)
        {
            if (!string.IsNullOrEmpty(cachedEntry.ETag) && EntityTagHeaderValue.TryParse(cachedEntry.ETag, out var tag))
                request.Headers.IfNoneMatch.Add(tag);
            if (cachedEntry.LastModified is { } modified) request.Headers.IfModifiedSince = modified;
        }
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // A 304 without cached bytes falls through to EnsureSuccessStatusCode, which throws for
        // any non-2xx status.
        if (response.StatusCode == HttpStatusCode.NotModified && cachedEntry is not null && cached is not null)
            return new Download(cached, cachedEntry.ETag, cachedEntry.LastModified);
        response.EnsureSuccessStatusCode();
        // The early Content-Length check is backed by counting bytes in the loop, since the header
        // can be missing or wrong.
        if (response.Content.Headers.ContentLength > maximumFileBytes) throw new InvalidDataException("Медіафайл завеликий.");
        await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        for (int read; (read = await input.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0;)
        {
            if (buffer.Length + read > maximumFileBytes) throw new InvalidDataException("Медіафайл завеликий.");
            buffer.Write(chunk, 0, read);
        }
        var bytes = buffer.ToArray();
        Verify(bytes, asset.Sha256, asset.Size, maximumFileBytes);
        return new Download(bytes, response.Headers.ETag?.ToString(), response.Content.Headers.LastModified);
    }
}
