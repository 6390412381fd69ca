namespace Apps2Samsung.Models;

/// <summary>
/// One installable release of an app, as the catalog lists it: a GitHub release, or one app of a
/// release's catalog.json.
/// </summary>
public sealed class GitHubRelease
{
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = "other";
    public string Description { get; set; } = string.Empty;
    public bool RequiresPartner { get; set; }
    public bool IsUserSource { get; set; }
    public bool HasVariants => Assets.Count(a => a.Variant is not null) > 1;
    public bool IsAdult { get; set; }
    public bool IsRoot { get; set; }
    public string? TagName { get; set; }
    public string? PublishedAt { get; set; }
    public string? Author { get; set; }
    public string SourceUrl { get; set; } = string.Empty;
    /// <summary>The catalog.json asset of the release, when it carries one.</summary>
    public string? CatalogUrl { get; set; }
    public long Downloads { get; set; }
    public List<ReleaseAsset> Assets { get; set; } = new();
}

/// <summary>One file of a release.</summary>
public sealed class ReleaseAsset
{
    public string FileName { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string? Variant { get; set; }
    /// <summary>What identifies this file among the release's: the variant, else the file name.</summary>
    public string? VariantLabel => Variant ?? FileName;
    public string? PackageId { get; set; }
    public string? PackageVersion { get; set; }
    public long Size { get; set; }
    public long Downloads { get; set; }
    public bool IsDefault { get; set; }
    /// <summary>The lowest Tizen version the file runs on.</summary>
    public string? RequiredVersion { get; set; }
    public AssetUserSettings? UserSettings { get; set; }
}

/// <summary>Values a file asks for before it installs, and the file inside the package they go to.</summary>
public sealed class AssetUserSettings
{
    public string Target { get; set; } = string.Empty;
    public string? HelpUrl { get; set; }
    public List<UserSettingField> Fields { get; set; } = new();
}

public sealed class UserSettingField
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Type { get; set; } = "text";
    public bool Required { get; set; }
    public string? Pattern { get; set; }
    public string? Default { get; set; }
    public long? Min { get; set; }
    public long? Max { get; set; }
    public List<long>? Disallow { get; set; }
}
