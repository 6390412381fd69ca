using System.Text.Json;
using Apps2Samsung.Catalog;
using Apps2Samsung.Models;

namespace Apps2Samsung.Helpers.Core;

/// <summary>Reads a provider's releases from GitHub's releases API.</summary>
public sealed class AddLatestRelease
{
    /// <summary>GitHub's field names (tag_name, browser_download_url, …).</summary>
    private static readonly JsonSerializerOptions Api = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly Func<string> _token;
    private readonly ResolvedCatalogService _resolved;

    /// <summary><paramref name="http"/> is the client <paramref name="resolved"/> already reads through,
    /// so that every answer it reads is kept.</summary>
    public AddLatestRelease(HttpClient http, Func<string> token, ResolvedCatalogService resolved)
    {
        _token = token;
        _resolved = resolved;
    }

    /// <summary>
    /// The provider's newest <paramref name="take"/> releases, newest first, with only their .wgt and
    /// .tpk files as assets. When GitHub cannot be read: the last good answer kept, and Ok false.
    /// </summary>
    public async Task<(List<GitHubRelease> Releases, CommunityCatalog? Catalog, bool Ok)> GetProviderReleasesAsync(Provider provider, int take)
    {
        take = Math.Max(1, take);
        if (provider.KnownReleases is { } known) return (known.Take(take).ToList(), null, !provider.Failed);

        var url = provider.Url.Trim();
        // per_page asks GitHub for no more than are shown; a /releases/tags/<tag> URL ignores it.
        var (answer, ok) = await _resolved.GetAsync(url + (url.Contains('?') ? '&' : '?') + "per_page=" + take, url,
            _token(), ParseReleases);
        var releases = (answer ?? []).Where(r => !r.Draft).Take(take).Select(r => ToRelease(r, provider)).ToList();
        return (releases, null, ok);
    }

    /// <summary>A release's catalog.json (the last good copy when it cannot be read); null without one.</summary>
    public async Task<CommunityCatalog?> GetCommunityCatalogAsync(string? catalogUrl)
    {
        if (string.IsNullOrWhiteSpace(catalogUrl)) return null;
        var (catalog, _) = await _resolved.GetAsync(catalogUrl, catalogUrl, null,
            json => JsonSerializer.Deserialize<CommunityCatalog>(json, JsonSerializerOptionsProvider.Default));
        return catalog;
    }

    /// <summary>A list of releases, or the one release a /releases/tags/&lt;tag&gt; URL answers.</summary>
    private static List<ApiRelease>? ParseReleases(string json)
    {
        using var document = JsonDocument.Parse(json);
        return document.RootElement.ValueKind == JsonValueKind.Array
            ? document.RootElement.Deserialize<List<ApiRelease>>(Api)
            : document.RootElement.Deserialize<ApiRelease>(Api) is { TagName: not null } one ? [one] : null;
    }

    private static GitHubRelease ToRelease(ApiRelease r, Provider provider)
    {
        var assets = r.Assets ?? [];
        return new GitHubRelease
        {
            // A plain provider is one app: its releases carry its display name.
            Name = !string.IsNullOrWhiteSpace(provider.DisplayName) ? provider.DisplayName.Trim()
                : !string.IsNullOrWhiteSpace(r.Name) ? r.Name.Trim() : r.TagName ?? provider.Id,
            TagName = r.TagName,
            PublishedAt = r.PublishedAt,
            Author = r.Author?.Login,
            SourceUrl = r.HtmlUrl ?? string.Empty,
            IsUserSource = provider.IsUserSource,
            CatalogUrl = assets.FirstOrDefault(a => string.Equals(a.Name, "catalog.json", StringComparison.OrdinalIgnoreCase))?.BrowserDownloadUrl,
            Assets = assets
                .Where(a => a.Name.EndsWith(".wgt", StringComparison.OrdinalIgnoreCase) || a.Name.EndsWith(".tpk", StringComparison.OrdinalIgnoreCase))
                .Select(a => new ReleaseAsset { FileName = a.Name, DownloadUrl = a.BrowserDownloadUrl ?? string.Empty, Size = a.Size, Downloads = a.DownloadCount })
                .ToList(),
        };
    }

    private sealed class ApiRelease
    {
        public string? TagName { get; set; }
        public string? Name { get; set; }
        public string? PublishedAt { get; set; }
        public string? HtmlUrl { get; set; }
        public bool Draft { get; set; }
        public ApiUser? Author { get; set; }
        public List<ApiAsset>? Assets { get; set; }
    }

    private sealed class ApiUser
    {
        public string? Login { get; set; }
    }

    private sealed class ApiAsset
    {
        public string Name { get; set; } = string.Empty;
        public long Size { get; set; }
        public string? BrowserDownloadUrl { get; set; }
        public long DownloadCount { get; set; }
    }
}
