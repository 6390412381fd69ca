/*
 * Runs the cert --export and --import commands end to end through Cli.RunAsync. Each test builds
 * signing profiles in a fresh temporary data folder with Cli.Profile, then reads back the zip
 * bundle, the certificate store and settings.json. Export is checked for which profiles it packs
 * and its exit code on an empty store. Import is checked for what it refuses outright, when it
 * stops to ask for --yes, and how it sets the certificate preference. The last test calls
 * CertificateArchive.PreferenceAfterImport directly on a store that gains profiles step by step.
 */
using System.IO.Compression;
using Apps2Samsung.Certificate;

namespace Apps2Samsung.Tests;

public class ArchiveTests
{
    /// <summary>
    /// Shortcut to Cli.Profile. A daysLeft of -1 gives certificates that ended a day ago, so that
    /// profile counts as expired in the listing and in the bundle checks.
    /// </summary>
    static void Profile(string dataDir, string name, int daysLeft = 300, params string[] duids) => Cli.Profile(dataDir, name, daysLeft, duids);

    /// <summary>
    /// Path of a profile's author keystore in the data folder, used to compare bytes before and
    /// after an import.
    /// </summary>
    static string Store(string dataDir, string name) => Path.Combine(dataDir, "Certificate", name, "author.p12");

    [Fact]
    public async Task ExportWritesUsableProfilesOrThePartnerOne()
    {
        var a = Cli.DataDir();
        Profile(a, "Samsung - Public", 300, "DUID1");
        Profile(a, "Samsung - Partner", 300, "DUID1", "DUID2");
        Profile(a, "Tizen - Public", -1);
        var bundle = Path.Combine(a, "all.zip");
        var all = await Cli.RunAsync("cert", "--export", bundle, "--data-dir", a);
        Assert.Equal(0, all.Code);
        // The Partner line shows the author e-mail written by Cli.Profile, and its two DUIDs give
        // the "covers 2 TV(s)" count.
        Assert.Contains("Partner: me@example.com, valid", all.Out);
        Assert.Contains("covers 2 TV(s)", all.Out);
        // The expired Tizen profile is neither listed nor packed.
        Assert.DoesNotContain("Tizen", all.Out);
        // 6 entries means two usable profiles of three files each; the import test below counts 3
        // files for one profile.
        using (var zip = ZipFile.OpenRead(bundle)) Assert.Equal(6, zip.Entries.Count);
        // With --partner the same bundle path is rewritten, so every entry now sits under the
        // Partner folder.
        var partner = await Cli.RunAsync("cert", "--export", bundle, "--partner", "--data-dir", a);
        Assert.DoesNotContain("Public", partner.Out);
        using (var zip = ZipFile.OpenRead(bundle)) Assert.All(zip.Entries, e => Assert.StartsWith("Samsung - Partner/", e.FullName));
        // An empty data folder has nothing to export and exits with 1.
        Assert.Equal(1, (await Cli.RunAsync("cert", "--export", bundle, "--data-dir", Cli.DataDir())).Code);
    }

    [Fact]
    public async Task ImportShowsAndReplacesOnlyWithYes()
    {
        // Folder a exports and b imports, so the byte compare shows the keystore arrives
        // unchanged.
        var (a, b) = (Cli.DataDir(), Cli.DataDir());
        Profile(a, "Samsung - Partner", 300, "DUID1");
        var bundle = Path.Combine(a, "b.zip");
        await Cli.RunAsync("cert", "--export", bundle, "--data-dir", a);
        var first = await Cli.RunAsync("cert", "--import", bundle, "--data-dir", b);
        Assert.Equal(0, first.Code);
        Assert.Contains("holds 1 certificate profile(s)", first.Out);
        Assert.Contains("Imported 3 file(s)", first.Out);
        Assert.Equal(File.ReadAllBytes(Store(a, "Samsung - Partner")), File.ReadAllBytes(Store(b, "Samsung - Partner")));
        // Only a Partner profile here: installs sign with it instead of signing in for a Public one.
        Assert.Contains("\"CertificatePreference\": \"Partner\"", File.ReadAllText(Path.Combine(b, "settings.json")));
        // Importing identical contents again is not a replacement, so it needs no --yes.
        Assert.Equal(0, (await Cli.RunAsync("cert", "--import", bundle, "--data-dir", b)).Code);

        // Remaking the profile in b gives it a new key and DUID, so the bundle's copy now differs.
        Profile(b, "Samsung - Partner", 300, "OTHER");
        var mine = File.ReadAllBytes(Store(b, "Samsung - Partner"));
        var stopped = await Cli.RunAsync("cert", "--import", bundle, "--data-dir", b);
        // Exit 3 means it stopped to ask; the keystore must stay byte-identical until --yes is
        // given.
        Assert.Equal(3, stopped.Code);
        Assert.Contains("replaces", stopped.Out);
        Assert.Equal(mine, File.ReadAllBytes(Store(b, "Samsung - Partner")));
        Assert.Equal(0, (await Cli.RunAsync("cert", "--import", bundle, "--yes", "--data-dir", b)).Code);
        Assert.NotEqual(mine, File.ReadAllBytes(Store(b, "Samsung - Partner")));
        // A bundle path that does not exist exits with 2.
        Assert.Equal(2, (await Cli.RunAsync("cert", "--import", Path.Combine(a, "missing.zip"), "--data-dir", b)).Code);
    }

    [Fact]
    public async Task ExpiredCertificateOrStrayEntryRefusesTheBundle()
    {
        var (a, b) = (Cli.DataDir(), Cli.DataDir());
        Profile(a, "Samsung - Public", 300, "DUID1");
        Profile(a, "Samsung - Partner", -1, "DUID1");
        var bundle = Path.Combine(b, "old.zip");
        // The bundle is zipped straight from a's store, so it holds one usable and one expired
        // profile without going through export's filtering.
        ZipFile.CreateFromDirectory(Path.Combine(a, "Certificate"), bundle);
        var expired = await Cli.RunAsync("cert", "--import", bundle, "--data-dir", b);
        Assert.Equal(1, expired.Code);
        Assert.Contains("Samsung - Partner (expired)", expired.Err);
        // Refusal covers the whole bundle: the usable Public profile is not unpacked either.
        Assert.False(Directory.Exists(Path.Combine(b, "Certificate", "Samsung - Public")));

        // Without the expired profile, a stray entry outside the profile folders refuses it alike.
        using (var zip = ZipFile.Open(bundle, ZipArchiveMode.Update))
        {
            // ToList copies the matching entries first, because deleting while enumerating
            // zip.Entries would change the collection under the loop.
            foreach (var e in zip.Entries.Where(e => e.FullName.StartsWith("Samsung - Partner")).ToList()) e.Delete();
            // An entry whose path climbs out of the folder it would be extracted into.
            zip.CreateEntry("../escape.txt");
        }
        Assert.Equal(1, (await Cli.RunAsync("cert", "--import", bundle, "--data-dir", b)).Code);
        // Nothing lands outside the store, and again no profile is written.
        Assert.False(File.Exists(Path.Combine(b, "escape.txt")));
        Assert.False(Directory.Exists(Path.Combine(b, "Certificate", "Samsung - Public")));
    }

    [Fact]
    public void PreferenceBecomesPartnerOnlyWhenUnsetWithoutPublic()
    {
        var a = Cli.DataDir();
        Profile(a, "Samsung - Partner");
        var store = Path.Combine(a, "Certificate");
        // A preference that is already set is kept as it is.
        Assert.Equal("Public", CertificateArchive.PreferenceAfterImport("Public", store));
        // An empty preference with only a Partner profile in the store becomes Partner.
        Assert.Equal("Partner", CertificateArchive.PreferenceAfterImport("", store));
        Profile(a, "Samsung - Public");
        // Once a Public profile exists too, an empty preference stays empty.
        Assert.Equal("", CertificateArchive.PreferenceAfterImport("", store));
    }
}
