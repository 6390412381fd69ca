using System.Text.Json.Serialization;
using Apps2Samsung.Models;

namespace Apps2Samsung.Catalog;

/// <summary>third-party-apps.json: the providers whose releases make the catalog.</summary>
public sealed class ProviderManifest
{
    public List<Provider> Providers { get; set; } = new();
}

/// <summary>One source of apps: a GitHub releases API URL and how to read it.</summary>
public sealed class Provider
{
    public string Id { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Category { get; set; } = "other";
    public string? CertLevel { get; set; }
    public int Take { get; set; } = 1;
    public bool ExpandAssets { get; set; }
    public bool IsUserSource { get; set; }
    public ProviderBuildInfo? BuildInfo { get; set; }

    /// <summary>Releases already known when the source was resolved (a direct file link); they are
    /// not asked of the releases API.</summary>
    [JsonIgnore]
    public List<GitHubRelease>? KnownReleases { get; set; }

    /// <summary>A user source that could not be read: it lists nothing and counts as failed.</summary>
    [JsonIgnore]
    public bool Failed { get; set; }
}

public sealed class ProviderBuildInfo
{
    public string? Description { get; set; }
}
