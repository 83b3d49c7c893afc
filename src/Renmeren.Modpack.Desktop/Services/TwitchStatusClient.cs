/*
 * Fetches the live-stream status as JSON with a 20-second HTTP timeout and throws instead of
 * returning null when the body is empty. The instance owns its HttpClient, so disposing it ends
 * every later fetch.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Renmeren.Modpack.Desktop.Services;

/// <summary>Стан прямого ефіру, який показує заголовок вікна.</summary>
public sealed record TwitchStreamStatus(bool IsLive, string? Title, int Viewers, DateTimeOffset? StartedAt,
    string ChannelUrl, DateTimeOffset? ExpiresAt);

/// <summary>Читає стан прямого ефіру; RENMEREN_TWITCH_STATUS_URL замінює адресу.</summary>
internal sealed class TwitchStatusClient : IDisposable
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// The address is read once, when the instance is created. An unset or empty variable falls
    /// back to the built-in address, and a malformed value makes construction throw.
    /// </summary>
    private readonly Uri _address = new(Environment.GetEnvironmentVariable("RENMEREN_TWITCH_STATUS_URL") is { Length: > 0 } url
        ? url : "https://mods.catalog.example/twitch-status.json");

    public async Task<TwitchStreamStatus> FetchAsync(CancellationToken ct) =>
        await _http.GetFromJsonAsync<TwitchStreamStatus>(_address, JsonSerializerOptions.Web, ct)
        ?? throw new InvalidDataException("Стан прямого ефіру порожній.");

    public void Dispose() => _http.Dispose();
}
