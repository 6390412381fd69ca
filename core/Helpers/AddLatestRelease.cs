using Apps2Samsung.Catalog;
using Apps2Samsung.Models;

namespace Apps2Samsung.Helpers.Core;

/// <summary>Reads a provider's releases from GitHub's releases API.</summary>
public sealed class AddLatestRelease
{
    private readonly HttpClient _http;
    private readonly Func<string> _token;
    private readonly ResolvedCatalogService _resolved;

    public AddLatestRelease(HttpClient http, Func<string> token, ResolvedCatalogService resolved)
    {
        _http = http;
        _token = token;
        _resolved = resolved;
    }

    public Task<(List<GitHubRelease> Releases, CommunityCatalog? Catalog, bool Ok)> GetProviderReleasesAsync(Provider provider, int take)
        => throw new NotImplementedException("The app catalog: `catalog`, and the catalog side of `installed`");

    public Task<CommunityCatalog?> GetCommunityCatalogAsync(string? catalogUrl)
        => throw new NotImplementedException("The app catalog: `catalog`, and the catalog side of `installed`");
}
