using System.Text.Json;
using System.Text.RegularExpressions;
using Apps2Samsung.Models;

namespace Apps2Samsung.Catalog;

/// <summary>A source the user added: the desktop app's shape, shared through its settings.json.</summary>
public sealed class UserSource
{
    public string Url { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = "other";
    public bool Partner { get; set; }
}

public enum UserSourceKind
{
    Unreadable,
    GitHubRepo,
    GitHubRelease,
    PackageFile,
    Feed,
}

/// <summary>Reads, writes, checks and resolves the user's own sources.</summary>
public static partial class UserSources
{
    /// <summary>Where a GitHub repository's releases are read.</summary>
    public const string GitHubApi = "https://api.github.com";

    [GeneratedRegex(@"^(?:(?:https?://)?(?:www\.)?github\.com/)?(?<owner>[A-Za-z0-9_.-]+)/(?<repo>[A-Za-z0-9_.-]+?)(?:\.git)?/?$", RegexOptions.IgnoreCase)]
    private static partial Regex RepoLink();

    [GeneratedRegex(@"^(?:https?://)?(?:www\.)?github\.com/(?<owner>[A-Za-z0-9_.-]+)/(?<repo>[A-Za-z0-9_.-]+)/releases/tag/(?<tag>[^/?#]+)/?$", RegexOptions.IgnoreCase)]
    private static partial Regex ReleaseLink();

    public static List<UserSource> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        try
        {
            return (JsonSerializer.Deserialize<List<UserSource>>(json, JsonSerializerOptionsProvider.Default) ?? new())
                .Where(s => s is not null && !string.IsNullOrWhiteSpace(s.Url)).ToList();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    public static string Serialize(List<UserSource> sources)
        => JsonSerializer.Serialize(sources, JsonSerializerOptionsProvider.Default);

    /// <summary>The problems of a source about to be added, by field: "errUserSourceInvalid" or "errUserSourceDuplicate".</summary>
    public static IReadOnlyDictionary<string, string> Validate(UserSource source, List<UserSource> existing)
    {
        var errors = new Dictionary<string, string>();
        var api = ApiUrl(source.Url);
        if (api is null)
            errors["url"] = "errUserSourceInvalid";
        else if (existing.Any(e => string.Equals(ApiUrl(e.Url), api, StringComparison.OrdinalIgnoreCase)))
            errors["url"] = "errUserSourceDuplicate";
        return errors;
    }

    public static UserSourceKind Classify(string? link)
    {
        var url = (link ?? string.Empty).Trim();
        if (url.Length == 0) return UserSourceKind.Unreadable;
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
        {
            var path = uri.AbsolutePath;
            if (path.EndsWith(".wgt", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".tpk", StringComparison.OrdinalIgnoreCase))
                return UserSourceKind.PackageFile;
            if (path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return UserSourceKind.Feed;
        }
        if (ReleaseLink().IsMatch(url)) return UserSourceKind.GitHubRelease;
        if (RepoLink().IsMatch(url)) return UserSourceKind.GitHubRepo;
        return UserSourceKind.Unreadable;
    }

    /// <summary>What is read for a link: the releases API of a repository or release, the link itself
    /// for a file or a feed; null for a link that is none of these.</summary>
    public static string? ApiUrl(string? link)
    {
        var url = (link ?? string.Empty).Trim();
        switch (Classify(url))
        {
            case UserSourceKind.GitHubRelease:
                var release = ReleaseLink().Match(url);
                return $"{GitHubApi}/repos/{release.Groups["owner"].Value}/{release.Groups["repo"].Value}/releases/tags/{release.Groups["tag"].Value}".ToLowerInvariant();
            case UserSourceKind.GitHubRepo:
                var repo = RepoLink().Match(url);
                return $"{GitHubApi}/repos/{repo.Groups["owner"].Value}/{repo.Groups["repo"].Value}/releases".ToLowerInvariant();
            case UserSourceKind.PackageFile:
            case UserSourceKind.Feed:
                return url;
            default:
                return null;
        }
    }

    /// <summary>The name given, else the repository or file name.</summary>
    public static string DisplayName(UserSource source)
    {
        if (!string.IsNullOrWhiteSpace(source.Name)) return source.Name.Trim();
        var url = source.Url.Trim();
        var match = ReleaseLink().Match(url);
        if (!match.Success) match = RepoLink().Match(url);
        if (match.Success && Classify(url) is UserSourceKind.GitHubRepo or UserSourceKind.GitHubRelease)
            return match.Groups["repo"].Value;
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            ? Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(uri.AbsolutePath))
            : url;
    }

    /// <summary>
    /// The manifest's providers followed by the user's sources as providers: a repository or a
    /// release is read from its releases API; a direct .wgt/.tpk link is one release holding that
    /// file, dated by its Last-Modified; a .json feed gives every provider in it. A source that cannot
    /// be read becomes a failed provider, so it is counted and the rest still lists.
    /// </summary>
    public static async Task<IEnumerable<Provider>> ResolveAsync(HttpClient http, IReadOnlyList<Provider> providers,
        IReadOnlyList<UserSource> sources, CancellationToken ct)
    {
        var own = await Task.WhenAll(sources.Select(source => ResolveAsync(http, source, ct)));
        return providers.Concat(own.SelectMany(p => p));
    }

    private static async Task<IEnumerable<Provider>> ResolveAsync(HttpClient http, UserSource source, CancellationToken ct)
    {
        var url = source.Url.Trim();
        var provider = new Provider
        {
            Id = url,
            Url = ApiUrl(url) ?? url,
            DisplayName = DisplayName(source),
            Category = source.Category,
            CertLevel = source.Partner ? "partner" : null,
            IsUserSource = true,
        };
        try
        {
            switch (Classify(url))
            {
                case UserSourceKind.GitHubRepo:
                case UserSourceKind.GitHubRelease:
                    return [provider];
                case UserSourceKind.PackageFile:
                    provider.KnownReleases = [await ReadFileAsync(http, url, provider.DisplayName, ct)];
                    return [provider];
                case UserSourceKind.Feed:
                    return await ReadFeedAsync(http, url, ct);
            }
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // Reported below as a source that could not be read.
        }
        provider.KnownReleases = [];
        provider.Failed = true;
        return [provider];
    }

    /// <summary>One release holding the linked file, dated by its Last-Modified (HEAD, else GET).</summary>
    private static async Task<GitHubRelease> ReadFileAsync(HttpClient http, string url, string name, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Head, url);
        using var head = await http.SendAsync(request, ct);
        using var get = head.IsSuccessStatusCode ? null : await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        var answer = (get ?? head).EnsureSuccessStatusCode();
        return new GitHubRelease
        {
            Name = name,
            PublishedAt = answer.Content.Headers.LastModified?.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            SourceUrl = url,
            Assets =
            [
                new ReleaseAsset
                {
                    FileName = Uri.UnescapeDataString(new Uri(url).Segments[^1]),
                    DownloadUrl = url,
                    Size = answer.Content.Headers.ContentLength ?? 0,
                },
            ],
        };
    }

    /// <summary>A feed is a manifest object or a bare array of providers.</summary>
    private static async Task<IEnumerable<Provider>> ReadFeedAsync(HttpClient http, string url, CancellationToken ct)
    {
        var json = await http.GetStringAsync(url, ct);
        using var document = JsonDocument.Parse(json);
        var providers = document.RootElement.ValueKind == JsonValueKind.Array
            ? document.RootElement.Deserialize<List<Provider>>(JsonSerializerOptionsProvider.Default)
            : document.RootElement.Deserialize<ProviderManifest>(JsonSerializerOptionsProvider.Default)?.Providers;
        var list = (providers ?? []).Where(p => p is not null).ToList();
        foreach (var p in list) p.IsUserSource = true;
        return list;
    }
}
