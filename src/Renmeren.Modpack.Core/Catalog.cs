/*
 * Describes the modpack catalog as records read from the server's JSON with the web serializer
 * defaults, and fetches it through CatalogClient. FetchAsync turns an HTTP 503 into a
 * MaintenanceException and gives every mod without its own package the top-level package that has
 * the same key. FetchMaintenanceAsync reads maintenance.json next to the catalog and returns a 503
 * as a status instead of throwing. Both paths build that status the same way, from the Retry-After
 * header.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Renmeren.Modpack.Core;

/// <summary>Каталог модпака, як його віддає сервер (JSON у camelCase).</summary>
public sealed record CatalogDocument
{
    public int CatalogVersion { get; init; }
    public IReadOnlyList<CatalogMod> Mods { get; init; } = [];
    public IReadOnlyList<CatalogPackage> Packages { get; init; } = [];
    /// <summary>
    /// Nullable despite the empty default, because an explicit JSON null stores null here.
    /// </summary>
    public IReadOnlyList<string>? RequiredComponents { get; init; } = [];
    public CatalogLinks Links { get; init; } = new();
}

public sealed record CatalogMod
{
    public string ModKey { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>"feature" for a mod the user picks, "dependency" for a helper.</summary>
    public string Role { get; init; } = "";
    /// <summary>"active", "disabled" or "retired".</summary>
    public string Availability { get; init; } = "";
    /// <summary>
    /// May be absent in the JSON; FetchAsync fills it from Packages when a package with the same
    /// ModKey exists.
    /// </summary>
    public CatalogPackage? Package { get; init; }
    public IReadOnlyList<string> Requires { get; init; } = [];
    public CatalogDeveloper? Developer { get; init; }
    public int SortOrder { get; init; }
    public string? ShortDescription { get; init; }
    public string? Description { get; init; }
    public string DescriptionHtml { get; init; } = "";
    public string? ReleaseUrl { get; init; }
    public string? ReleaseVersion { get; init; }
    public string? StatusReason { get; init; }
    public bool Recommended { get; init; }
    public IReadOnlyList<CatalogMedia> Screenshots { get; init; } = [];
    public IReadOnlyList<CatalogMedia> AudioPreviews { get; init; } = [];
}

public sealed record CatalogDeveloper(string Key, string Name, int SortOrder = 0);

public sealed record CatalogPackage
{
    public string ModKey { get; init; } = "";
    public string Name { get; init; } = "";
    public string Filename { get; init; } = "";
    public string? Version { get; init; }
    public string? Sha256 { get; init; }
    public long? Size { get; init; }
    public string? DownloadUrl { get; init; }
}

/// <summary>Знімок екрана або аудіоприклад; контрольна сума та розмір необов'язкові.</summary>
public sealed record CatalogMedia(string Url, string? Sha256 = null, long? Size = null)
{
    /// <summary>
    /// Passes the URL, hash and size through unchanged.
    /// </summary>
    public MediaAsset AsAsset() => new(Url, Sha256, Size);
}

public sealed record CatalogLink(string Url, string? Label = null, string? Icon = null, string? Platform = null);

public sealed record CatalogLinkGroup(string Key, string Title, IReadOnlyList<CatalogLink> Links);

/// <summary>Без Groups вікно показує плоскі списки Media та Support.</summary>
public sealed record CatalogLinks
{
    public IReadOnlyList<CatalogLinkGroup>? Groups { get; init; }
    public IReadOnlyList<CatalogLink> Media { get; init; } = [];
    public IReadOnlyList<CatalogLink> Support { get; init; } = [];
}

/// <summary>Читає каталог і стан обслуговування; maintenance.json лежить поруч із каталогом.</summary>
public sealed class CatalogClient(Uri catalog)
{
    /// <summary>
    /// Each client owns one HttpClient, and a request running past 30 seconds is cancelled with an
    /// exception.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public Uri Catalog { get; } = catalog;

    public async Task<CatalogDocument> FetchAsync(CancellationToken ct = default)
    {
        using var response = await _http.GetAsync(Catalog, ct).ConfigureAwait(false);
        // Runs before EnsureSuccessStatusCode, so a 503 surfaces as a MaintenanceException rather
        // than an HttpRequestException.
        EnsureAvailable(response);
        response.EnsureSuccessStatusCode();
        var document = await response.Content.ReadFromJsonAsync<CatalogDocument>(JsonSerializerOptions.Web, ct).ConfigureAwait(false)
            ?? throw new InvalidDataException("Каталог порожній.");
        // A mod that carries no package of its own takes the catalog's package with its key.
        var packages = document.Packages.GroupBy(p => p.ModKey, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // If Packages lists one key twice, the first entry wins, and mods that already carry a
        // package are left as they are.
        return document with
        {
            Mods = [.. document.Mods.Select(mod => mod.Package is null && packages.TryGetValue(mod.ModKey, out var package)
                ? mod with { Package = package } : mod)]
        };
    }

    public async Task<MaintenanceStatus> FetchMaintenanceAsync(CancellationToken ct = default)
    {
        // Relative resolution replaces the last segment of the catalog URI, so the file is looked
        // up in the catalog's folder.
        using var response = await _http.GetAsync(new Uri(Catalog, "maintenance.json"), ct).ConfigureAwait(false);
        // Maintenance is a valid answer here, so a 503 is returned as a status rather than thrown.
        if (response.StatusCode == HttpStatusCode.ServiceUnavailable) return Unavailable(response);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<MaintenanceStatus>(JsonSerializerOptions.Web, ct).ConfigureAwait(false)
            ?? throw new InvalidDataException("Стан обслуговування порожній.");
    }

    /// <summary>A 503 from the modpack's server means maintenance.</summary>
    internal static void EnsureAvailable(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.ServiceUnavailable) throw new MaintenanceException(Unavailable(response));
    }

    private static MaintenanceStatus Unavailable(HttpResponseMessage response)
    {
        var retry = response.Headers.RetryAfter;
        // A delta is used as given, for example 120 seconds gives 120. A date becomes the seconds
        // left until it, so 90 seconds ahead gives 90, and a past date is clamped to 0. A missing
        // header gives null.
        int? seconds = retry?.Delta is { } delta ? (int)delta.TotalSeconds
            : retry?.Date is { } date ? (int)Math.Max(0, (date - DateTimeOffset.UtcNow).TotalSeconds) : null;
        // Built locally with a fixed message and the code "service_unavailable", not read from the
        // response body.
        return new MaintenanceStatus(true, null, null, seconds, "Сервер модпака тимчасово недоступний.", "service_unavailable");
    }

}
