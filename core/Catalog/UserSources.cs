using System.Text.Json;
using System.Text.RegularExpressions;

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
    /// <summary>Where a GitHub repository's releases are read; a setting may point it elsewhere.</summary>
    public static string GitHubApi { get; set; } = "https://api.github.com";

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
            ? Path.GetFileNameWithoutExtension(uri.AbsolutePath)
            : url;
    }

    /// <summary>The manifest's providers followed by one provider for each user source.</summary>
    public static Task<IEnumerable<Provider>> ResolveAsync(HttpClient http, IReadOnlyList<Provider> providers,
        IReadOnlyList<UserSource> sources, CancellationToken ct)
        => throw new NotImplementedException("The app catalog: `catalog`, and the catalog side of `installed`");
}
