using Apps2Samsung.Catalog;
using Apps2Samsung.Models;

namespace Apps2Samsung.Cli.Commands;

/// <summary>
/// `catalog` — names, descriptions, sizes and categories. No file URLs,
/// checksums nor update links leave the catalogue; `install` resolves any of
/// those from the exact tag.
///
/// This codebase has no fake data: every field shown is a real field of the
/// access-free manifest [CatalogLoader] assembles; a field the catalogue does
/// not carry is omitted, never invented.
///
/// The card shows what is true: the specified Tizen <i>version</i> of a build
/// when one is declared, and "partner certificate" when the entry requires it.
/// </summary>
public static class CatalogCommand
{
    public static async Task<int> RunAsync(CliServices s, CancellationToken ct)
    {
        s.Out.Progress("Loading the app catalog…");
        var catalog = await s.Catalog.LoadAsync(s.Options.AllVersions, ct);
        if (catalog.FailedProviders > 0)
            s.Out.Warn($"{catalog.FailedProviders} source(s) could not be read; their apps are missing from this list");

        // Hidden 18+ entries are gone from every read surface — not search, not
        // filter, not count — unless the user switched them on.
        // `Visible` is the single predicate shared with the desktop UI, so the
        // two cannot disagree about what exists.
        var apps = CommunityAppList.Visible(catalog.Entries, s.Options.Adult, true);

        if (!string.IsNullOrWhiteSpace(s.Options.Category))
        {
            // Accent-insensitive and case-insensitive: "Tìm kiếm" names the
            // same category as "tim kiem", because it IS the same one.
            var category = AppCategories.Normalize(s.Options.Category);
            apps = CommunityAppList.Filter(apps, category);
        }

        // Every word must appear in the name or the description, ignoring case; an empty argument
        // list skips the search entirely.
        var words = s.Options.Arguments;
        if (words.Count > 0)
            apps = apps.Where(e => words.All(w =>
                e.Name.Contains(w, StringComparison.OrdinalIgnoreCase)
                || e.Description.Contains(w, StringComparison.OrdinalIgnoreCase)));

        // Sorting is applied after filtering and search, so only matching entries are ordered;
        // without the flag the catalogue's own order is kept.
        if (s.Options.Popular)
            apps = apps.OrderByDescending(e => e.Downloads);

        // Materialized once so the count, the text lines and the JSON result all describe the same
        // list.
        var entries = apps.Select(ToEntry).ToList();

        var lines = new List<string>();
        // An empty result still yields one text line, and the closing hint below is then omitted.
        if (entries.Count == 0) lines.Add("No app matches.");
        foreach (var entry in entries)
        {
            // Flags are appended in a fixed order so rows read alike; an entry with none of them
            // shows no suffix.
            var req = (entry.RequiresPartner ? " (partner certificate)" : "")
                    + (entry.Adult ? " (18+)" : "")
                    + (entry.Root ? " (root)" : "")
                    // The one allow-list notice, per entry not per release: one
                    // developer's software is not the catalogue's, and never
                    // blends into the rows below.
                    + (entry.OwnSource ? " (own source)" : "");
            // Downloads is null when the release reports zero or fewer, so such entries show no
            // count rather than "0 downloads".
            lines.Add($"{entry.Name}  [{entry.Category}]{req}{(entry.Downloads is { } dl ? $"  {dl:N0} downloads" : "")}");
            if (entry.Description.Length > 0) lines.Add($"    {entry.Description}");

            // A single build with no settings gets the short line below; several builds, or any
            // build with settings, are listed one per row so each name and its inputs show.
            if (entry.Files.Count > 1 || entry.Files.Any(f => f.Settings is not null))
            {
                // Listed by NAME; install prefers the default build when the
                // name names no variant.
                foreach (var f in entry.Files)
                {
                    // A build without a variant is listed by file name alone.
                    var name = f.Variant is not null ? $"{f.Variant}: {f.File}" : f.File;
                    var version = f.Version is not null ? $" v{f.Version}" : "";
                    var tizen = f.Tizen is not null ? $"  Tizen {f.Tizen}+" : "";
                    lines.Add($"    - {name}{version}{(f.Default ? " (default)" : "")}{tizen}");
                    if (f.Settings is not null)
                        foreach (var st in f.Settings)
                            lines.Add($"        --set {st.Key}=…  {st.Label}{(st.Required ? "" : st.Default is null ? " (optional)" : $" (optional, default {st.Default})")}{(st.HelpUrl is null ? "" : $"  see {st.HelpUrl}")}");
                }
            }
            else if (entry.Files.Count == 1)
            {
                // With one build, its own package version wins; otherwise the release tag stands
                // in, and the line is skipped only when both version and Tizen floor are absent.
                var version = entry.Files[0].Version is not null ? $"v{entry.Files[0].Version}" : entry.Tag;
                var tizen = entry.Files[0].Tizen is not null ? $"Tizen {entry.Files[0].Tizen}+" : null;
                if (version is not null || tizen is not null) lines.Add($"    {string.Join("  ", new[] { version, tizen }.Where(x => x is not null))}");
            }
        }
        if (entries.Count > 0) lines.Add($"{entries.Count} app(s). Install one with: apps2samsung-cli install \"<name>\" --tv <ip>");
        // Exit code is 0 even when nothing matches or some sources failed; the failure count is
        // only reported as a warning.
        return s.Out.Result(new { ok = true, count = entries.Count, apps = entries }, lines, Output.Ok, Views.Catalog(entries, s.Out.Width, s.Out.Unicode));
    }

    /// <summary>
    /// One shelf entry's public view. `install` resolves the build from the exact pinned
    /// tag, so this carries no download link.
    /// </summary>
    /// <param name="Default">Whether this build is the one installed when no variant is named.</param>
    /// <param name="Settings">
    /// Inputs this build still needs for itself (see <c>install --set</c>), or <c>null</c>
    /// when it needs none. Relayed from the build's own user settings, so the card and the
    /// install prompt can never disagree.
    /// </param>
    /// <param name="Tizen">
    /// The build's own required Tizen version, when the manifest declares one
    /// (<c>RequiredVersion</c>); <c>null</c> when it declares none.
    /// </param>
    /// <param name="Variant">The build's variant name, or <c>null</c> when it has none.</param>
    public sealed record FileInfo(
        string File, string? Variant, string? Version, long Size, bool Default,
        IReadOnlyList<SettingInfo>? Settings, string? Tizen = null);

    /// <summary>
    /// One input a build needs, exactly as its signed manifest declared it. <see cref="Key"/> is
    /// the token <c>install --set</c> expects; the validation (<c>Pattern</c> and the
    /// <c>Min</c>/<c>Max</c>/<c>Disallow</c> range) is copied verbatim so a front end can apply
    /// the SAME check instead of re-implementing it — otherwise the two drift and one of them says
    /// "accepted" for something the other rejects.
    /// </summary>
    public sealed record SettingInfo(
        string Key, string Label, string Type, bool Required,
        string? Pattern, string? HelpUrl, string? Default,
        long? Min, long? Max, IReadOnlyList<long>? Disallow);

    /// <summary>
    /// Downloads is null, not zero, when no count is known, so the JSON output omits a meaningless
    /// figure.
    /// </summary>
    public sealed record Entry(
        string Name, string Category, string Description,
        bool RequiresPartner, bool HasVariants, bool Adult, bool Root,
        string? Tag, string? Published, string? Author, string Source,
        long? Downloads, IReadOnlyList<FileInfo> Files,
        // Published by the developer himself (`allow_list` in the signed
        // manifest) rather than by the catalogue's maintainers: a reader must
        // be able to tell, per entry, that what he is looking at was NOT
        // vetted the way the rest of this shelf is.
        bool OwnSource = false);

    /// <summary>
    /// The public one-line picture of one release. Files are what <c>install</c> can take
    /// — and the ONLY thing it takes, by exact name.
    /// </summary>
    public static Entry ToEntry(GitHubRelease r) => new(
        Name: r.Name,
        Category: r.Category,
        Description: r.Description,
        RequiresPartner: r.RequiresPartner,
        HasVariants: r.HasVariants,
        Adult: r.IsAdult,
        Root: r.IsRoot,
        Tag: string.IsNullOrWhiteSpace(r.TagName) ? null : r.TagName,
        Published: DateTime.TryParse(r.PublishedAt, out var d) ? d.ToString("yyyy-MM-dd") : null,
        Author: r.Author,
        Source: r.SourceUrl,
        Downloads: r.Downloads > 0 ? r.Downloads : null,
        Files: r.Assets.Select(a => new FileInfo(
            a.FileName, string.IsNullOrWhiteSpace(a.Variant) ? null : a.Variant,
            a.PackageVersion, a.Size, a.IsDefault || r.Assets.Count == 1,
            // Each field of the build's own user settings, with the settings'
            // shared help link.
            a.UserSettings is null ? null : a.UserSettings.Fields.Select(f => new SettingInfo(
                f.Key, f.Label, f.Type, f.Required, f.Pattern, a.UserSettings.HelpUrl, f.Default,
                f.Min, f.Max, f.Disallow)).ToList(),
            string.IsNullOrWhiteSpace(a.RequiredVersion) ? null : a.RequiredVersion)).ToList(),
        OwnSource: r.IsUserSource);
}
