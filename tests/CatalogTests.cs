/*
 * Runs the catalog command against a local HTTP server that serves release folders from a
 * temporary root, and tests the InstalledAppUpdates helpers that match apps on a TV to catalog
 * releases. The catalog test writes the server's files plus the data folder's cached provider list
 * and download counts. It then runs several filter, ordering and output options over that same
 * setup. The other tests feed InstalledAppUpdates.Compare and Find in-memory releases, along with
 * JSON strings for package renames and remembered variants.
 */
using Apps2Samsung.Catalog;
using Apps2Samsung.Models;
using Apps2Samsung.Stubs.GitHub;

namespace Apps2Samsung.Tests;

public class CatalogTests
{
    /// <summary>
    /// Release API prefix of the local server. Provider URLs in the cache are built from it, so its
    /// address and port must match those passed to GitHubStub below.
    /// </summary>
    private const string Api = "http://127.0.0.3:18005/repos/";

    /// <summary>
    /// Writes a file under dir and creates its folders; the default text is enough where a path
    /// only has to exist.
    /// </summary>
    private static void Put(string dir, string path, string text = "package")
    {
        var file = Path.Combine(dir, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    [Fact]
    public async Task CatalogListsNarrowsOrdersAndWarns()
    {
        var (root, dir) = (Cli.DataDir(), Cli.DataDir());
        // The root is laid out as owner/repo/tag/file. Two tags give the count of 2 that
        // --all-versions reports below.
        Put(root, "jf/tizen/v1.0/Jellyfin.wgt");
        Put(root, "jf/tizen/v1.1/Jellyfin.wgt");
        Put(root, "co/apps/v3/catalog.json", """
            {"apps":[{"name":"Moonlight","category":"Games","files":[{"file":"m5.wgt","variant":"tizen5","version":"1.0"},
              {"file":"m6.wgt","variant":"tizen6","default":true,"settings":{"fields":[{"key":"host","label":"PC","required":true}]}}]},
             {"name":"Velvet","category":"media","adult":true,"files":[{"file":"v.wgt"}]},
             {"name":"Root Shell","category":"tools","root":true,"files":[{"file":"r.wgt"}]}]}
            """);
        foreach (var f in new[] { "m5", "m6", "v", "r" }) Put(root, $"co/apps/v3/{f}.wgt");
        Put(root, "me/own/v1/App.wgt");
        // Three cached providers: one with take 2 and build info, one whose catalog.json is
        // expanded into several apps, and one whose repo has no files, which causes the "could not
        // be read" warning.
        Put(dir, "cli/third-party-apps.cache.json", $$$"""
            {"providers":[{"url":"{{{Api}}}jf/tizen/releases","displayName":"Jellyfin","category":"media","take":2,"buildInfo":{"description":"Media server"}},
             {"url":"{{{Api}}}co/apps/releases","expandAssets":true},{"url":"{{{Api}}}no/body/releases"}]}
            """);
        // Download counts feed the "N downloads" line and the --popular ordering.
        Put(dir, "cli/download-stats.cache.json", """{"Jellyfin":50,"Moonlight":900,"Velvet":5000,"Root Shell":7}""");
        await using var github = await GitHubStub.StartAsync("--ip", "127.0.0.3", "--port", "18005", "--root", root);
        // Local helper that appends the data folder to every command line.
        Task<(int Code, string Out, string Err)> Run(params string[] args) => Cli.RunAsync([.. args, "--data-dir", dir]);

        var all = await Run("catalog");
        Assert.Contains("1 source(s) could not be read", all.Err);
        Assert.Contains("Jellyfin  [media]  50 downloads\n    Media server\n    v1.1\n", all.Out);
        Assert.Contains("Root Shell  [tools] (root)", all.Out);
        Assert.Contains("- tizen6: m6.wgt (default)", all.Out);
        Assert.Contains("--set host=", all.Out);
        // Apps marked adult are hidden without --adult, so three of the four apps are listed.
        Assert.DoesNotContain("Velvet", all.Out);
        Assert.Contains("3 app(s)", all.Out);
        // The category filter ignores case.
        var games = await Run("catalog", "--category", "GAMES");
        Assert.Contains("Moonlight", games.Out);
        Assert.Contains("1 app(s)", games.Out);
        // With --adult, --popular orders by the cached counts 5000, 900, 50 and 7.
        Assert.Matches("(?s)Velvet.*Moonlight.*Jellyfin.*Root Shell", (await Run("catalog", "--adult", "--popular")).Out);
        var versions = await Run("catalog", "jelly", "--all-versions", "--json");
        Assert.Contains("\"count\": 2", versions.Out);
        Assert.Contains("\"tag\": \"v1.0\"", versions.Out);
        // A --source download URL that is not in the cache is still listed, as an own source with
        // category other.
        var own = await Run("catalog", "app", "--source", "http://127.0.0.3:18005/me/own/releases/download/v1/App.wgt");
        Assert.Contains("App  [other] (own source)", own.Out);
    }

    /// <summary>
    /// Parts compare as numbers, not text: 1.2 equals 1.2.0, and 1.9.3 is behind 1.10 because 9
    /// &lt; 10. A missing TV version is Unknown; the other two pairs come out Different.
    /// </summary>
    [Theory]
    [InlineData("1.2", "1.2.0", CatalogVersionState.UpToDate)]
    [InlineData("1.9.3", "1.10", CatalogVersionState.UpdateAvailable)]
    [InlineData("2.0", "v1.9", CatalogVersionState.Different)]
    [InlineData("1.0-beta", "1.0", CatalogVersionState.Different)]
    [InlineData(null, "1.0", CatalogVersionState.Unknown)]
    public void VersionsCompareByNumericParts(string? tv, string catalog, CatalogVersionState state)
        => Assert.Equal(state, InstalledAppUpdates.Compare(tv, catalog));

    /// <summary>
    /// Two files of one release share package id Moon1, at versions 1.0 and 2.0; only the second is
    /// the default.
    /// </summary>
    private static readonly GitHubRelease Moon = new()
    {
        Name = "Moonlight",
        Assets =
        [
            new() { FileName = "m5.wgt", Variant = "tizen5", PackageId = "Moon1", PackageVersion = "1.0" },
            new() { FileName = "m6.wgt", Variant = "tizen6", PackageId = "Moon1", PackageVersion = "2.0", IsDefault = true },
        ],
    };

    private static readonly GitHubRelease Kodi = new() { Name = "Kodi", TagName = "v20.1", Assets = [new() { FileName = "kodi.wgt" }] };

    /// <summary>
    /// Builds one TV app and calls Find against both releases. Variant memory is keyed on the TV
    /// address 127.0.0.10.
    /// </summary>
    private static InstalledAppMatch? Find(string id, string title, string? version, string renames = "", string? variants = null)
        => InstalledAppUpdates.Find(new InstalledApp { TizenId = id, DisplayName = title, Version = version }, [Kodi, Moon], renames, variants, "127.0.0.10");

    [Fact]
    public void VariantIsRememberedForThisTvElseGuessedFromTheVersion()
    {
        // With nothing remembered, the file whose version equals the TV's 1.0 is picked, so the
        // state is UpToDate.
        var guessed = Find("Moon1.App", "x", "1.0")!;
        Assert.Equal(("m5.wgt", CatalogVersionState.UpToDate, false), (guessed.Asset.FileName, guessed.State, guessed.VariantRemembered));
        // Memory for this TV picks the tizen6 file by variant name; its 2.0 is newer than 1.0.
        var remembered = Find("Moon1.App", "x", "1.0", variants: """[{"tv":"127.0.0.10","app":"Moonlight","file":"tizen6"}]""")!;
        Assert.Equal(("m6.wgt", CatalogVersionState.UpdateAvailable, true), (remembered.Asset.FileName, remembered.State, remembered.VariantRemembered));
        // Memory for another address is ignored. With 1.5 matching neither file's version, the
        // default file is taken.
        var otherTv = Find("Moon1.App", "x", "1.5", variants: """[{"tv":"127.0.0.11","app":"Moonlight","file":"m5.wgt"}]""")!;
        Assert.Equal(("m6.wgt", false), (otherTv.Asset.FileName, otherTv.VariantRemembered));
    }

    [Fact]
    public void FindMatchesByPackageIdThenExactOrWordTitle()
    {
        // The package id decides over the title, even though the title names the other release.
        Assert.Equal("Moonlight", Find("Moon1.App", "Kodi", "2.0")!.Release.Name);
        // The rename entry maps the TV's new id back to the original package id before matching.
        var renamed = Find("Xy12Zw34Qr.App", "Other", "2.0", """[{"tvDuid":"D1","originalPackageId":"Moon1","newPackageId":"Xy12Zw34Qr"}]""")!;
        Assert.Equal(("Moonlight", CatalogVersionState.UpToDate), (renamed.Release.Name, renamed.State));
        // The title match ignores case. The tag v20.1 is reported as 20.1, and 21.0 against it is
        // Different.
        var exact = Find("Pkg1.App", "KODI", "21.0")!;
        Assert.Equal(("20.1", CatalogVersionState.Different), (exact.CatalogVersion, exact.State));
        // A release name found as whole words inside the TV title matches, even when the TV
        // reports no version.
        Assert.Equal("Moonlight", Find("Pkg2.App", "Moonlight Game Streaming", null)!.Release.Name);
        // With no id or title match, Find returns null.
        Assert.Null(Find("Pkg3.App", "YouTube", "1.0"));
    }
}
