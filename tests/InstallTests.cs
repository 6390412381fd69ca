/*
 * Runs the install command end to end against a local release server and a simulated TV started
 * through TvStub. Each test checks the JSON the command prints and what the TV then holds, runs,
 * logs or receives. Catalog builds a data folder whose cached provider list points at two release
 * tags of test widgets, each described by a catalog.json with variants, package ids and settings
 * fields. Tests cover setting values written into the package and refusals that happen before any
 * download. They also cover remembering a chosen variant and a new package id per TV, replacing an
 * app signed by another author, and the Developer Mode and upload routes.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Apps2Samsung.Stubs.GitHub;
using Apps2Samsung.Stubs.Tv;

namespace Apps2Samsung.Tests;

public class InstallTests
{
    /// <summary>
    /// Ip is the TV's address. Api must match the address and port that GitHubStub is started on in
    /// each test.
    /// </summary>
    private const string Ip = "127.0.0.20", Api = "http://127.0.0.3:18009/repos/";

    /// <summary>A widget whose config.xml names the package, with the app's settings file.</summary>
    private static string Widget(string path, string package, string version = "1.0")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // config.xml gives the package id and version; the application id is the package id plus
        // ".Main", which is the id the TV later reports.
        foreach (var (name, text) in new[]
        {
            ("config.xml", $"""<widget xmlns="http://www.w3.org/ns/widgets" xmlns:tizen="http://tizen.org/ns/widgets" version="{version}"><tizen:application id="{package}.Main" package="{package}"/><name>{package}</name></widget>"""),
            ("index.html", "<p>hi</p>"),
            ("js/settings.json", """{"theme":"dark"}"""),
        })
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
        return path;
    }

    /// <summary>
    /// Reads one entry's text from a package, used to inspect the settings written into the staged
    /// copy.
    /// </summary>
    private static string Entry(string package, string name)
    {
        using var zip = ZipFile.OpenRead(package);
        using var reader = new StreamReader(zip.GetEntry(name)!.Open());
        return reader.ReadToEnd();
    }

    /// <summary>A data folder whose catalog cache names the GitHub stand-in's "co/apps" (releases v1 and v2).</summary>
    private static (string Dir, string Root) Catalog()
    {
        var (dir, root) = (Cli.DataDir(), Cli.DataDir());
        // Both tags hold the same files. VER in catalog.json is replaced with the tag's version,
        // so v1 is 1.0 and v2 is 2.0.
        foreach (var (tag, version) in new[] { ("v1", "1.0"), ("v2", "2.0") })
        {
            Widget(Path.Combine(root, "co/apps", tag, "moon5.wgt"), "MoonPkg001", version);
            Widget(Path.Combine(root, "co/apps", tag, "moon6.wgt"), "MoonPkg001", version);
            Widget(Path.Combine(root, "co/apps", tag, "kodi.wgt"), "KodiPkg001", version);
            // The default tizen6 file carries settings fields: host is required and must match
            // [0-9.]+, and port is a number from 1 to 65535 but not 22. Root Shell is marked root.
            File.WriteAllText(Path.Combine(root, "co/apps", tag, "catalog.json"), """
                {"apps":[{"name":"Moonlight","files":[{"file":"moon5.wgt","variant":"tizen5","packageId":"MoonPkg001","version":"VER"},
                  {"file":"moon6.wgt","variant":"tizen6","default":true,"packageId":"MoonPkg001","version":"VER","settings":{"target":"js/settings.json",
                   "fields":[{"key":"host","label":"PC address","required":true,"pattern":"[0-9.]+"},{"key":"port","label":"Port","type":"number","min":1,"max":65535,"disallow":[22]}]}}]},
                 {"name":"Moonlight Beta","files":[{"file":"moon5.wgt"}]},
                 {"name":"Kodi","files":[{"file":"kodi.wgt","packageId":"KodiPkg001","version":"VER"}]},
                 {"name":"Root Shell","root":true,"files":[{"file":"kodi.wgt"}]}]}
                """.Replace("VER", version));
        }
        Directory.CreateDirectory(Path.Combine(dir, "cli"));
        // take 2 makes both tags readable, so --version v1 can pick the older one.
        File.WriteAllText(Path.Combine(dir, "cli/third-party-apps.cache.json"), $$"""
            {"providers":[{"url":"{{Api}}co/apps/releases","expandAssets":true,"take":2}]}
            """);
        File.WriteAllText(Path.Combine(dir, "settings.json"), """{"UserCustomIP":"127.0.0.2"}""");
        return (dir, root);
    }

    /// <summary>
    /// Every install run names the TV, the data folder and JSON output.
    /// </summary>
    private static Task<(int Code, string Out, string Err)> Run(string dir, params string[] args)
        => Cli.RunAsync(["install", .. args, "--tv", Ip, "--data-dir", dir, "--json"]);

    /// <summary>
    /// Reads one string setting back from settings.json.
    /// </summary>
    private static string Setting(string dir, string key) => JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "settings.json")))![key]!.GetValue<string>();

    [Fact]
    public async Task InstallsACatalogAppWithItsSettingsThenShowsItUpToDate()
    {
        var (dir, root) = Catalog();
        await using var github = await GitHubStub.StartAsync("--ip", "127.0.0.3", "--port", "18009", "--root", root);
        await using var tv = await TvStub.StartAsync("--ip", Ip);
        // A Public profile naming the TV's DUID, so signing needs no sign-in.
        Cli.Profile(dir, "Samsung - Public", 300, tv.Duid);

        // Keys match ignoring case, so PORT sets port. The number is written unquoted, as the
        // expected JSON shows.
        var done = await Run(dir, "moonlight", "--set", "host=10.0.0.5", "--set", "PORT=47989", "--launch");
        Assert.Equal(0, done.Code);
        Assert.Contains("\"via\": \"sdb\"", done.Out);
        Assert.Contains("\"file\": \"moon6.wgt\"", done.Out);
        Assert.Contains("MoonPkg001.Main", tv.Running);
        // The staged package's settings file keeps the existing theme and gains host and port.
        var staged = Directory.GetFiles(tv.Staging, "moon6.wgt").Single();
        Assert.Equal("""{"theme":"dark","host":"10.0.0.5","port":47989}""", Entry(staged, "js/settings.json").Replace(" ", "").Replace("\n", ""));
        // The download is removed after installing, because --keep was not given.
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "cli/downloads")));

        var installed = await Cli.RunAsync("installed", "--tv", Ip, "--data-dir", dir, "--json");
        // installed reports the tizen6 variant recorded by the install and compares versions as up
        // to date.
        Assert.Contains("\"catalogVariant\": \"tizen6\"", installed.Out);
        Assert.Contains("\"state\": \"up-to-date\"", installed.Out);

        // --version v1 installs the 1.0 build from the older tag, and --keep leaves its file in
        // downloads.
        Assert.Equal(0, (await Run(dir, "kodi", "--version", "v1", "--keep")).Code);
        Assert.Contains(tv.Apps, a => a.Id == "KodiPkg001.Main" && a.Version == "1.0");
        Assert.True(File.Exists(Path.Combine(dir, "cli/downloads/kodi.wgt")));
    }

    /// <summary>
    /// Each case checks the exit code, a message, and that downloads stays empty. "moon" matches
    /// two apps, an unknown name exits with 1, and the rest are bad --file or --set values or a
    /// root app.
    /// </summary>
    [Theory]
    [InlineData(2, "matches several apps: Moonlight, Moonlight Beta", "moon")]
    [InlineData(1, "No app in the catalog is called Nothing", "Nothing")]
    [InlineData(2, "has no file tizen9. Its files: tizen5 (moon5.wgt), tizen6 (moon6.wgt)", "Moonlight", "--file", "tizen9")]
    [InlineData(2, "needs PC address (--set host=", "Moonlight")]
    [InlineData(2, "has no setting colour. Its settings: host, port", "Moonlight", "--set", "host=1.2.3.4", "--set", "colour=red")]
    [InlineData(2, "PC address has to match [0-9.]+", "Moonlight", "--set", "host=my-pc")]
    [InlineData(2, "Port has to be at most 65535", "Moonlight", "--set", "host=1.2.3.4", "--set", "port=70000")]
    [InlineData(2, "Port can't be 22", "Moonlight", "--set", "host=1.2.3.4", "--set", "port=22")]
    [InlineData(2, "moon5.wgt takes no --set values", "Moonlight", "--file", "tizen5", "--set", "host=1")]
    [InlineData(2, "is marked root", "Root Shell")]
    public async Task RefusedBeforeAnythingIsDownloaded(int code, string message, params string[] args)
    {
        var (dir, root) = Catalog();
        await using var github = await GitHubStub.StartAsync("--ip", "127.0.0.3", "--port", "18009", "--root", root);
        var result = await Run(dir, args);
        Assert.Equal(code, result.Code);
        Assert.Contains(message, result.Out);
        // Passes when the folder was never made or holds no files.
        Assert.False(Directory.Exists(Path.Combine(dir, "cli/downloads")) && Directory.EnumerateFiles(Path.Combine(dir, "cli/downloads")).Any());
    }

    [Fact]
    public async Task TheVariantGivenIsRememberedForThisTv()
    {
        var (dir, root) = Catalog();
        await using var github = await GitHubStub.StartAsync("--ip", "127.0.0.3", "--port", "18009", "--root", root);
        await using var tv = await TvStub.StartAsync("--ip", Ip);
        Cli.Profile(dir, "Samsung - Public", 300, tv.Duid);

        Assert.Equal(0, (await Run(dir, "Moonlight", "--file", "tizen5")).Code);
        // Variant memory records the file name against this TV's address.
        Assert.Equal("""[{"tv":"127.0.0.20","app":"Moonlight","file":"moon5.wgt"}]""", Setting(dir, "InstalledVariantsJson"));
        var again = await Run(dir, "Moonlight");
        // A later run without --file uses the remembered file instead of the default.
        Assert.Contains("\"file\": \"moon5.wgt\"", again.Out);
    }

    [Fact]
    public async Task AnotherAuthorNeedsAllowRemoveAndTheLocalFileStaysAsItWas()
    {
        var dir = Cli.DataDir();
        File.WriteAllText(Path.Combine(dir, "settings.json"), """{"UserCustomIP":"127.0.0.2"}""");
        var wgt = Widget(Path.Combine(dir, "own app.wgt"), "OwnPkg0001");
        var bytes = File.ReadAllBytes(wgt);
        await using var tv = await TvStub.StartAsync("--ip", Ip);
        Cli.Profile(dir, "Samsung - Public", 300, tv.Duid);
        Assert.Equal(0, (await Run(dir, wgt)).Code);

        // Remaking the profile gives a new author certificate, so it no longer matches the app
        // already on the TV.
        Cli.Profile(dir, "Samsung - Public", 300, tv.Duid);
        var refused = await Run(dir, wgt);
        Assert.Equal(1, refused.Code);
        Assert.Contains("another author certificate", refused.Out);
        Assert.Contains("--allow-remove", refused.Out);
        // --allow-remove uninstalls the old app first, as the TV log shows, then installs.
        Assert.Equal(0, (await Run(dir, wgt, "--allow-remove")).Code);
        Assert.Contains("sdbd: uninstalled OwnPkg0001.Main", tv.Log);
        // The local file's bytes stay unchanged after signing and installing.
        Assert.Equal(bytes, File.ReadAllBytes(wgt));
    }

    [Fact]
    public async Task ARefusedIdGoesOnUnderANewIdRememberedForThisTv()
    {
        var (dir, root) = Catalog();
        await using var github = await GitHubStub.StartAsync("--ip", "127.0.0.3", "--port", "18009", "--root", root);
        // The TV refuses this package id; the refusal text is checked exactly as printed.
        await using var tv = await TvStub.StartAsync("--ip", Ip, "--refuse-id", "KodiPkg001");
        Cli.Profile(dir, "Samsung - Public", 300, tv.Duid);

        var refused = await Run(dir, "Kodi");
        Assert.Equal(1, refused.Code);
        Assert.Contains("failed[118, -22]", refused.Out);
        Assert.Contains("--new-id", refused.Out);
        // A local file is not sent to --new-id, which is for catalog apps.
        var local = await Run(dir, Widget(Path.Combine(dir, "kodi.wgt"), "KodiPkg001"));
        Assert.Contains("failed[118, -22]", local.Out);
        Assert.DoesNotContain("--new-id", local.Out);

        // --new-id installs under a fresh id and records the rename against the TV's DUID.
        var renamed = await Run(dir, "Kodi", "--new-id");
        Assert.Equal(0, renamed.Code);
        var app = tv.Apps.Single(a => a.Name == "KodiPkg001");
        Assert.NotEqual("KodiPkg001", app.PackageId);
        Assert.Equal($"[{{\"tvDuid\":\"{tv.Duid}\",\"originalPackageId\":\"KodiPkg001\",\"newPackageId\":\"{app.PackageId}\"}}]", Setting(dir, "PackageIdRenamesJson"));
        // A plain run reuses the recorded id, so the log shows two installs of that id at 2.0.
        Assert.Equal(0, (await Run(dir, "Kodi")).Code);
        Assert.Equal(2, tv.Log.Count(l => l == $"sdbd: installed {app.Id} 2.0"));

        // With the refusal lifted, --own-id goes back to the original id and empties the rename
        // list.
        tv.RefusedIds.Clear();
        Assert.Equal(0, (await Run(dir, "Kodi", "--own-id")).Code);
        Assert.Contains(tv.Apps, a => a.Id == "KodiPkg001.Main");
        Assert.Equal("[]", Setting(dir, "PackageIdRenamesJson"));
    }

    [Fact]
    public async Task ADeveloperIpElsewhereStopsWithExit3UnlessYesOrTvStoreRuns()
    {
        var dir = Cli.DataDir();
        File.WriteAllText(Path.Combine(dir, "settings.json"), """{"UserCustomIP":"127.0.0.2"}""");
        var wgt = Widget(Path.Combine(dir, "app.wgt"), "OwnPkg0002");
        await using var tv = await TvStub.StartAsync("--ip", Ip, "--misreport-developer-ip", "127.0.0.99", "--tvstore", "installed");
        Cli.Profile(dir, "Samsung - Public", 300, tv.Duid);

        var stopped = await Run(dir, wgt);
        // Exit 3 with no vd_appinstall in the log means it stopped before installing; -y goes
        // ahead anyway.
        Assert.Equal(3, stopped.Code);
        Assert.Contains("Developer Mode points at 127.0.0.99", stopped.Out);
        Assert.DoesNotContain(tv.Log, l => l.Contains("vd_appinstall"));
        Assert.Equal(0, (await Run(dir, wgt, "-y")).Code);

        // The checks stop it, SDB is not even tried: TV-Store's upload page takes the package as it is.
        await Cli.RunAsync("launch", "A2STVStore.Store", "--tv", Ip, "--data-dir", dir);
        var uploaded = await Run(dir, wgt);
        Assert.Equal(0, uploaded.Code);
        Assert.Contains("\"via\": \"tvstore\"", uploaded.Out);
        // The upload carries the local file's bytes unchanged.
        Assert.Equal(File.ReadAllBytes(wgt), tv.Uploads.Single().Content);
    }
}
