using System.Text.Json;
using System.Text.RegularExpressions;
using Apps2Samsung.Models;
using Apps2Samsung.Packaging;

namespace Apps2Samsung.Catalog;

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

/// <summary>
/// The file an app was installed from on one TV, kept in the settings' InstalledVariantsJson as
/// <c>[{"tv":"&lt;ip&gt;","app":"&lt;catalog name&gt;","file":"&lt;file name&gt;"}]</c>; a variant
/// name in "file" is understood too.
/// </summary>
public sealed record InstalledVariant(string Tv, string App, string File);

public static class InstalledVariants
{
    public static IEnumerable<InstalledVariant> Read(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            return (JsonSerializer.Deserialize<List<InstalledVariant>>(json, JsonSerializerOptionsProvider.Default) ?? [])
                .Where(v => v is { Tv: not null, App: not null, File: not null });
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>The records with this one added, or replacing the one for the same TV and app.</summary>
    public static string Set(string? json, InstalledVariant record)
        => JsonSerializer.Serialize(Read(json).Where(v => !(Same(v.Tv, record.Tv) && Same(v.App, record.App))).Append(record).ToList(),
            JsonSerializerOptionsProvider.Default);

    internal static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Which catalog app and file a TV's app is, and whether the catalog has a newer one.</summary>
public static class InstalledAppUpdates
{
    /// <summary>
    /// Matches by the package id the catalog declares (the part of the TV's app id before the first
    /// '.', mapped back when this tool installed it under a new id), else by title: the same name,
    /// else the one catalog name whose words are all in the title or hold all of its words.
    /// </summary>
    public static InstalledAppMatch? Find(InstalledApp app, IReadOnlyList<GitHubRelease> catalog, string renamesJson, string? variantsJson, string ip)
    {
        var id = app.TizenId.Split('.')[0];
        // The renames are kept by DUID, which this comparison does not read; a new id is made for
        // one app, so it names the same original on any TV.
        id = PackageIdRenameStore.Read(renamesJson).FirstOrDefault(r => r.NewPackageId == id)?.OriginalPackageId ?? id;
        var release = catalog.FirstOrDefault(r => r.Assets.Any(a => a.PackageId == id)) ?? ByTitle(app.DisplayName, catalog);
        if (release is null || release.Assets.Count == 0) return null;

        var remembered = InstalledVariants.Read(variantsJson)
            .Where(v => InstalledVariants.Same(v.Tv, ip) && InstalledVariants.Same(v.App, release.Name))
            .Select(v => release.Assets.FirstOrDefault(a => InstalledVariants.Same(a.FileName, v.File) || InstalledVariants.Same(a.Variant, v.File)))
            .LastOrDefault(a => a is not null);
        var files = release.Assets.Where(a => a.PackageId == id).ToList();
        if (files.Count == 0) files = release.Assets;
        // Not remembered: the file whose version is the one installed, else the default.
        var asset = remembered
            ?? files.FirstOrDefault(a => Compare(app.Version, a.PackageVersion) == CatalogVersionState.UpToDate)
            ?? files.FirstOrDefault(a => a.IsDefault)
            ?? files[0];
        var version = asset.PackageVersion ?? release.TagName?.TrimStart('v', 'V');
        return new InstalledAppMatch
        {
            Release = release,
            Asset = asset,
            CatalogVersion = version,
            State = Compare(app.Version, version),
            VariantRemembered = remembered is not null,
        };
    }

    /// <summary>Numeric by dot-separated parts, a missing part being 0: the catalog's newer is
    /// UpdateAvailable; the TV's newer, or a version that is not numbers, is Different.</summary>
    public static CatalogVersionState Compare(string? installed, string? catalog)
    {
        if (string.IsNullOrWhiteSpace(installed) || string.IsNullOrWhiteSpace(catalog)) return CatalogVersionState.Unknown;
        var (tv, cat) = (installed.Trim().TrimStart('v', 'V'), catalog.Trim().TrimStart('v', 'V'));
        if (InstalledVariants.Same(tv, cat)) return CatalogVersionState.UpToDate;
        var (a, b) = (Parts(tv), Parts(cat));
        if (a is null || b is null) return CatalogVersionState.Different;
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var (x, y) = (i < a.Length ? a[i] : 0, i < b.Length ? b[i] : 0);
            if (x != y) return x < y ? CatalogVersionState.UpdateAvailable : CatalogVersionState.Different;
        }
        return CatalogVersionState.UpToDate;
    }

    private static long[]? Parts(string version)
    {
        var parts = version.Split('.');
        var numbers = new long[parts.Length];
        for (var i = 0; i < parts.Length; i++)
            if (!parts[i].All(char.IsAsciiDigit) || !long.TryParse(parts[i], out numbers[i])) return null;
        return numbers;
    }

    private static GitHubRelease? ByTitle(string title, IReadOnlyList<GitHubRelease> catalog)
    {
        var exact = catalog.FirstOrDefault(r => InstalledVariants.Same(r.Name, title.Trim()));
        if (exact is not null) return exact;
        var words = Words(title);
        if (words.Count == 0) return null;
        var named = catalog.Where(r => Words(r.Name) is { Count: > 0 } w && (w.IsSubsetOf(words) || words.IsSubsetOf(w)))
            .GroupBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // A word match counts only when it names one app.
        return named.Count == 1 ? named[0].First() : null;
    }

    private static HashSet<string> Words(string text)
        => Regex.Split(text, @"[^\p{L}\p{Nd}]+").Where(w => w.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
}
