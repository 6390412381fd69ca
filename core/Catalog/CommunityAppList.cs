using Apps2Samsung.Models;

namespace Apps2Samsung.Catalog;

/// <summary>A release's catalog.json: the apps one release carries.</summary>
public sealed class CommunityCatalog
{
    public List<CommunityApp> Apps { get; set; } = new();
}

public sealed class CommunityApp
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Category { get; set; }
    public bool Adult { get; set; }
    public bool Root { get; set; }
    public List<CommunityFile> Files { get; set; } = new();
}

public sealed class CommunityFile
{
    public string File { get; set; } = string.Empty;
    public string? Variant { get; set; }
    public bool Default { get; set; }
    public string? PackageId { get; set; }
    public string? Version { get; set; }
    public string? Tizen { get; set; }
    public AssetUserSettings? Settings { get; set; }
}

/// <summary>The list the catalog shows: releases expanded into apps, hidden ones left out.</summary>
public static class CommunityAppList
{
    public static IEnumerable<GitHubRelease> Expand(IReadOnlyList<GitHubRelease> releases, CommunityCatalog? catalog, bool requiresPartner)
        => throw new NotImplementedException("The app catalog: `catalog`, and the catalog side of `installed`");

    public static IEnumerable<GitHubRelease> Visible(IReadOnlyList<GitHubRelease> entries, bool adult, bool includeUserSources)
        => throw new NotImplementedException("The app catalog: `catalog`, and the catalog side of `installed`");

    public static IEnumerable<GitHubRelease> Filter(IEnumerable<GitHubRelease> entries, string category)
        => throw new NotImplementedException("The app catalog: `catalog`, and the catalog side of `installed`");
}
