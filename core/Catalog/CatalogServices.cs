using Apps2Samsung.Models;

namespace Apps2Samsung.Catalog;

/// <summary>The last good answer of each provider, kept so an offline run still lists it.</summary>
public sealed class ResolvedCatalogService
{
    private readonly HttpClient _http;
    private readonly string _cachePath;

    public ResolvedCatalogService(HttpClient http, string cachePath)
    {
        _http = http;
        _cachePath = cachePath;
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
    private readonly HttpClient _http;
    private readonly string _cachePath;

    public DownloadStatsService(HttpClient http, string cachePath)
    {
        _http = http;
        _cachePath = cachePath;
    }

    public Task<DownloadStats> GetAsync(CancellationToken ct)
        => throw new NotImplementedException("The app catalog: `catalog`, and the catalog side of `installed`");

    public static void Stamp(List<GitHubRelease> releases, Provider provider, DownloadStats stats)
        => throw new NotImplementedException("The app catalog: `catalog`, and the catalog side of `installed`");
}

/// <summary>Where a release came from, for the catalog's source column.</summary>
public static class SourceRepo
{
    public static void StampFromApiUrl(GitHubRelease release, string apiUrl)
        => throw new NotImplementedException("The app catalog: `catalog`, and the catalog side of `installed`");
}

public enum CatalogVersionState
{
    Unknown,
    UpToDate,
    UpdateAvailable,
    Different,
}

/// <summary>The catalog entry an installed app belongs to, and how the two versions compare.</summary>
public sealed class InstalledAppMatch
{
    public required GitHubRelease Release { get; init; }
    public required ReleaseAsset Asset { get; init; }
    public string? CatalogVersion { get; init; }
    public CatalogVersionState State { get; init; }
    public bool VariantRemembered { get; init; }
}

public static class InstalledAppUpdates
{
    public static InstalledAppMatch? Find(InstalledApp app, IReadOnlyList<GitHubRelease> catalog, string renamesJson, string? variantsJson, string ip)
        => throw new NotImplementedException("The app catalog: `catalog`, and the catalog side of `installed`");
}
