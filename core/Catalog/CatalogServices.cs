using System.Text.Json;
using Apps2Samsung.Models;

namespace Apps2Samsung.Catalog;

/// <summary>The last good answer of each provider, kept so an offline run still lists it.</summary>
public sealed class ResolvedCatalogService
{
    private readonly HttpClient _http;
    private readonly string _cachePath;
    private readonly object _gate = new();
    private Dictionary<string, string>? _answers;

    public ResolvedCatalogService(HttpClient http, string cachePath)
    {
        _http = http;
        _cachePath = cachePath;
    }

    /// <summary>
    /// Reads <paramref name="url"/> and parses it; a good answer is kept under <paramref name="key"/>.
    /// When the read or the parse fails, the answer kept under the key is parsed instead and Fresh is
    /// false (Value null when none was kept).
    /// </summary>
    public async Task<(T? Value, bool Fresh)> GetAsync<T>(string url, string key, string? token, Func<string, T?> parse,
        CancellationToken ct = default) where T : class
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.ParseAdd("application/vnd.github+json");
            if (!string.IsNullOrWhiteSpace(token)) request.Headers.Authorization = new("Bearer", token);
            using var response = await _http.SendAsync(request, ct);
            response.EnsureSuccessStatusCode();
            var text = await response.Content.ReadAsStringAsync(ct);
            var value = parse(text) ?? throw new JsonException("empty answer");
            Keep(key, text);
            return (value, true);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            var kept = Kept(key);
            try { return (kept is null ? null : parse(kept), false); }
            catch (JsonException) { return (null, false); }
        }
    }

    private string? Kept(string key)
    {
        lock (_gate) return Answers().GetValueOrDefault(key);
    }

    private void Keep(string key, string text)
    {
        lock (_gate)
        {
            Answers()[key] = text;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
                File.WriteAllText(_cachePath, JsonSerializer.Serialize(_answers));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The cache is best-effort: this run has its answer either way.
            }
        }
    }

    private Dictionary<string, string> Answers()
    {
        if (_answers is not null) return _answers;
        try { _answers = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_cachePath)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        return _answers ??= new();
    }
}

/// <summary>All-time download counts by app name.</summary>
public sealed class DownloadStats
{
    public Dictionary<string, long> Counts { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Reads the download counts, falling back to the last copy kept.</summary>
public sealed class DownloadStatsService
{
    private const string StatsUrl = "https://download-stats.example/downloads.json";

    private readonly HttpClient _http;
    private readonly string _cachePath;

    public DownloadStatsService(HttpClient http, string cachePath)
    {
        _http = http;
        _cachePath = cachePath;
    }

    /// <summary>The counts online, else the kept copy, else none.</summary>
    public async Task<DownloadStats> GetAsync(CancellationToken ct)
    {
        try
        {
            var json = await _http.GetStringAsync(StatsUrl, ct);
            var stats = Parse(json);
            try { File.WriteAllText(_cachePath, json); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            return stats;
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // Offline or a bad answer: the copy kept from the last good one.
        }
        try { return Parse(await File.ReadAllTextAsync(_cachePath, ct)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    /// <summary>Each release gets its app's count, else the sum of its files' own counts.</summary>
    public static void Stamp(List<GitHubRelease> releases, Provider provider, DownloadStats stats)
    {
        foreach (var release in releases)
            release.Downloads = stats.Counts.TryGetValue(release.Name, out var count) ? count : release.Assets.Sum(a => a.Downloads);
    }

    private static DownloadStats Parse(string json)
    {
        var stats = new DownloadStats();
        foreach (var (name, count) in JsonSerializer.Deserialize<Dictionary<string, long>>(json) ?? new())
            stats.Counts[name] = count;
        return stats;
    }
}

/// <summary>Where a release came from, for the catalog's source column.</summary>
public static class SourceRepo
{
    /// <summary>A release without its own page gets the repository page behind its releases API
    /// URL (https://api.github.com/repos/o/r/releases → https://github.com/o/r), else the URL itself.</summary>
    public static void StampFromApiUrl(GitHubRelease release, string apiUrl)
    {
        if (!string.IsNullOrWhiteSpace(release.SourceUrl)) return;
        release.SourceUrl = apiUrl;
        if (!Uri.TryCreate(apiUrl, UriKind.Absolute, out var uri)) return;
        var parts = uri.AbsolutePath.Trim('/').Split('/');
        if (parts.Length < 4 || parts[0] != "repos" || parts[3] != "releases") return;
        var site = uri.Host.Equals("api.github.com", StringComparison.OrdinalIgnoreCase)
            ? "https://github.com"
            : uri.GetLeftPart(UriPartial.Authority);
        release.SourceUrl = $"{site}/{parts[1]}/{parts[2]}";
    }
}
