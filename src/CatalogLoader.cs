using System.Text.Json;
using Apps2Samsung.Catalog;
using Apps2Samsung.Helpers.Core;
using Apps2Samsung.Models;

namespace Apps2Samsung.Cli;

/// <summary>
/// Loads the third-party catalog: scrapes every enabled provider's release list using the same
/// code paths the desktop app uses, and resolves a name typed by the user to one (or more) of them.
/// </summary>
public sealed class CatalogLoader
{
    // The catalog manifest lives on the main branch.
    private const string ManifestUrl =
        "https://raw.githubusercontent.com/Apps2Samsung/Apps2Samsung/main/third-party-apps.json";

    private readonly HttpClient _http;
    private readonly AddLatestRelease _releases;
    private readonly DownloadStatsService _downloadStats;
    private readonly string _token;
    private readonly Func<IReadOnlyList<UserSource>> _userSources;

    public CatalogLoader(HttpClient http, string token,
        Func<IReadOnlyList<UserSource>>? userSources = null)
    {
        _http = http;
        _token = token;
        // A null source list is replaced by an empty one, so LoadAsync can always call the
        // delegate without a null check.
        _userSources = userSources ?? (() => Array.Empty<UserSource>());

        var resolved = new ResolvedCatalogService(http,
            Path.Combine(CliPaths.CliDir, "resolved-catalog.cache.json"));
        // The token is captured by the lambda, so the release helper sees the same token this
        // loader was built with.
        _releases = new AddLatestRelease(http, () => token, resolved);
        _downloadStats = new DownloadStatsService(http,
            Path.Combine(CliPaths.CliDir, "download-stats.cache.json"));
    }

    /// <summary>Fetch the manifest and resolve every enabled provider into a flat list of apps.</summary>
    public async Task<Catalog> LoadAsync(bool allVersions, CancellationToken ct = default)
    {
        var manifest = await GetManifestAsync(ct);
        // The delegate is invoked on every load, so user sources added between loads are picked
        // up. Providers with a blank URL are dropped before any fetch is started.
        var providers = (await UserSources.ResolveAsync(_http, manifest.Providers, _userSources(), ct))
            .Where(p => !string.IsNullOrWhiteSpace(p.Url)).ToList();

        var multiVersion = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Read the download stats once and stamp every provider's releases out of the same snapshot.
        var statsTask = _downloadStats.GetAsync(ct);
        // Fetch all providers in parallel; the only serial work left is sorting at the end.
        var lists = await Task.WhenAll(providers.Select(async provider =>
        {
            // Ask for ONE version per app by default and reveal more when asked.
            var take = provider.Take > 1 && !allVersions ? 1 : provider.Take;
            var fetched = await _releases.GetProviderReleasesAsync(provider, take);

            var requiresPartner =
                string.Equals(provider.CertLevel, "partner", StringComparison.OrdinalIgnoreCase);
            var entries = new List<GitHubRelease>();

            if (provider.ExpandAssets)
            {
                // When the provider carried no catalog, the first release's catalog URL is used;
                // with no releases at all, expansion runs with a null catalog.
                var cat = fetched.Catalog ?? (fetched.Releases.Count > 0
                    ? await _releases.GetCommunityCatalogAsync(fetched.Releases[0].CatalogUrl)
                    : null);
                entries.AddRange(CommunityAppList.Expand(fetched.Releases, cat, requiresPartner));
            }
            else
            {
                var normalized = AppCategories.Normalize(provider.Category);
                foreach (var r in fetched.Releases)
                {
                    r.RequiresPartner = requiresPartner;
                    // The provider json is the source of truth for an app's category.
                    r.Category = normalized;
                    r.IsUserSource = provider.IsUserSource;
                    SourceRepo.StampFromApiUrl(r, provider.Url);
                    r.Description = provider.BuildInfo?.Description?.Trim() ?? string.Empty;
                    // The set is shared by all parallel provider tasks, so every add is locked.
                    // Membership depends on the provider's Take, not on how many versions were
                    // actually fetched.
                    if (provider.Take > 1) lock (multiVersion) multiVersion.Add(r.Name);
                }
                entries.AddRange(fetched.Releases);
            }

            // Every task awaits the same stats task, so the stats are fetched once however many
            // providers run.
            DownloadStatsService.Stamp(entries, provider, await statsTask);
            return (entries, fetched.Ok);
        }));

        var all = lists.SelectMany(r => r.entries).ToList();
        // Sorting happens after all tasks finish, so the order never depends on which provider
        // answered first. Names that compare equal ignoring case keep no defined relative order.
        all.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

        // The failure count covers providers whose fetch reported not OK; their entries, if any,
        // are still included.
        return new Catalog(manifest, all, lists.Count(r => !r.Ok), multiVersion);
    }

    private async Task<ProviderManifest> GetManifestAsync(CancellationToken ct)
    {
        // The directory must exist before either cache file is written or read.
        Directory.CreateDirectory(CliPaths.CliDir);
        var cachePath = Path.Combine(CliPaths.CliDir, "third-party-apps.cache.json");

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, ManifestUrl);
            req.Headers.UserAgent.ParseAdd("Apps2Samsung-CLI");
            if (!string.IsNullOrWhiteSpace(_token))
                req.Headers.Authorization = new("Bearer", _token);

            using var resp = await _http.SendAsync(req, ct);
            resp.EnsureSuccessStatusCode();
            var json = await resp.Content.ReadAsStringAsync(ct);
            var manifest = JsonSerializer.Deserialize<ProviderManifest>(json,
                JsonSerializerOptionsProvider.Default);

            // A manifest with no providers is treated like a failed fetch: it is not cached and
            // the cache is tried instead, so a bad download never overwrites a good cached copy.
            if (manifest?.Providers is { Count: > 0 })
            {
                try { File.WriteAllText(cachePath, json); } catch { /* cache is best-effort */ }
                return manifest;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // fall through to cache
        }

        if (File.Exists(cachePath))
        {
            var manifest = JsonSerializer.Deserialize<ProviderManifest>(
                File.ReadAllText(cachePath), JsonSerializerOptionsProvider.Default);
            if (manifest?.Providers is { Count: > 0 }) return manifest;
        }

        throw new InvalidOperationException(
            "The app catalog could not be loaded: no network, and no cached copy yet.");
    }

    /// <summary>
    /// Resolve a user-typed name against the catalog entries.
    /// Exact (case-insensitive) match wins; otherwise falls back to "contains all words".
    /// Returns the best match plus every candidate, so the caller can show alternates.
    /// </summary>
    public static (GitHubRelease? Best, IReadOnlyList<GitHubRelease> Candidates) Find(
        IEnumerable<GitHubRelease> entries, string query)
    {
        var list = entries.ToList();

        // Several entries can share one name when multiple versions were fetched; all of them are
        // returned as candidates and the first becomes the best match.
        var exact = list.Where(e => string.Equals(e.Name, query, StringComparison.OrdinalIgnoreCase))
                        .ToList();
        if (exact.Count > 0) return (exact[0], exact);

        // A query of only spaces yields no words, and All over no words is true, so every distinct
        // name becomes a candidate.
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var contains = list
            .Where(e => words.All(w => e.Name.Contains(w, StringComparison.OrdinalIgnoreCase)))
            .GroupBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

        // A best match is only chosen when the word search is unambiguous; with zero or several
        // names the caller gets null and the candidate list.
        var best = contains.Count == 1 ? contains[0] : null;
        return (best, contains);
    }

    public sealed record Catalog(ProviderManifest Manifest, IReadOnlyList<GitHubRelease> Entries,
        int FailedProviders, IReadOnlySet<string> MultiVersionApps);
}
