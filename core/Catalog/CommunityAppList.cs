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
    /// <summary>Each app of the catalog, for each release that carries its files: the app's own
    /// name, description, category and flags, and its files with the release's download links.</summary>
    public static IEnumerable<GitHubRelease> Expand(IReadOnlyList<GitHubRelease> releases, CommunityCatalog? catalog, bool requiresPartner)
    {
        if (catalog is null) yield break;
        foreach (var release in releases)
        {
            foreach (var app in catalog.Apps.Where(a => !string.IsNullOrWhiteSpace(a.Name)))
            {
                var assets = new List<ReleaseAsset>();
                foreach (var file in app.Files)
                {
                    // A file the release does not carry cannot be installed from it.
                    var carried = release.Assets.FirstOrDefault(a => string.Equals(a.FileName, file.File, StringComparison.OrdinalIgnoreCase));
                    if (carried is null) continue;
                    assets.Add(new ReleaseAsset
                    {
                        FileName = carried.FileName,
                        DownloadUrl = carried.DownloadUrl,
                        Size = carried.Size,
                        Downloads = carried.Downloads,
                        Variant = string.IsNullOrWhiteSpace(file.Variant) ? null : file.Variant.Trim(),
                        IsDefault = file.Default,
                        PackageId = file.PackageId,
                        PackageVersion = file.Version,
                        RequiredVersion = file.Tizen,
                        UserSettings = file.Settings,
                    });
                }
                if (assets.Count == 0) continue;
                yield return new GitHubRelease
                {
                    Name = app.Name.Trim(),
                    Description = app.Description?.Trim() ?? string.Empty,
                    Category = AppCategories.Normalize(app.Category),
                    IsAdult = app.Adult,
                    IsRoot = app.Root,
                    RequiresPartner = requiresPartner,
                    IsUserSource = release.IsUserSource,
                    TagName = release.TagName,
                    PublishedAt = release.PublishedAt,
                    Author = release.Author,
                    SourceUrl = release.SourceUrl,
                    Assets = assets,
                };
            }
        }
    }

    /// <summary>Adult apps only when asked for; the user's own sources unless left out.</summary>
    public static IEnumerable<GitHubRelease> Visible(IReadOnlyList<GitHubRelease> entries, bool adult, bool includeUserSources)
        => entries.Where(e => (adult || !e.IsAdult) && (includeUserSources || !e.IsUserSource));

    public static IEnumerable<GitHubRelease> Filter(IEnumerable<GitHubRelease> entries, string category)
    {
        var wanted = AppCategories.Normalize(category);
        return entries.Where(e => AppCategories.Normalize(e.Category) == wanted);
    }
}
