/*
 * Tests for package signing: the sign command, PackageSigner's reference lists and digests,
 * finding partner privileges, and sign's usage errors. Package writes a zip from pairs of path and
 * text. Widget builds a small .wgt on top of it, with the PRIV marker in Config replaced by an
 * optional privilege element. Its file name with spaces checks how reference URIs are escaped.
 * Entry reads one entry back as text so the signature XML can be inspected.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Apps2Samsung.Cli.Core;
using Apps2Samsung.Packaging;
using Apps2Samsung.Stubs.Tv;

namespace Apps2Samsung.Tests;

public class SignTests
{
    private const string Config = """<widget xmlns:tizen="http://tizen.org/ns/widgets"><tizen:application id="Pkg0123456.App" package="Pkg0123456"/>PRIV</widget>""";

    private static string Package(string name, params (string Path, string Text)[] files)
    {
        var path = Path.Combine(Cli.DataDir(), name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (file, text) in files)
            using (var writer = new StreamWriter(zip.CreateEntry(file).Open())) writer.Write(text);
        return path;
    }

    private static string Widget(string privilege = "", params (string, string)[] more)
        => Package("app.wgt", [("config.xml", Config.Replace("PRIV", privilege)), ("index.html", "<p>hi</p>"), ("my js/app main.js", "go()"), .. more]);

    private static string Entry(string package, string name)
    {
        using var zip = ZipFile.OpenRead(package);
        using var reader = new StreamReader(zip.GetEntry(name)!.Open());
        return reader.ReadToEnd();
    }

    [Fact]
    public async Task SignedCopyPassesTheTvCheck()
    {
        var input = Widget();
        var before = File.ReadAllBytes(input);
        var dir = Cli.DataDir();
        // The profile covers the DUID A1, which the sign command below names with --duids.
        Cli.Profile(dir, "Samsung - Public", 300, "A1");
        var output = Path.Combine(dir, "signed.wgt");
        var r = await Cli.RunAsync("sign", input, "-o", output, "--duids", "A1", "--data-dir", dir);
        Assert.Equal(0, r.Code);
        Assert.Contains("Signed app.wgt for A1 (Public)", r.Out);
        // Signing writes a copy to -o and leaves the input's bytes unchanged.
        Assert.Equal(before, File.ReadAllBytes(input));
        // VerifyPackage returns null when the TvStub TV finds nothing wrong with the package.
        Assert.Null(TvStub.VerifyPackage(output));
    }

    [Fact]
    public async Task ReferencesCoverTheRightFilesWithTheirDigests()
    {
        // Old signatures in the input: re-signing replaces them, and a stale signature2.xml goes.
        var input = Widget("", ("author-signature.xml", "old"), ("signature2.xml", "old"));
        // Re-signing replaces the old author-signature.xml and adds signature1.xml, while
        // signature2.xml is dropped, as the sorted entry list shows.
        var signed = await PackageSigner.SignCopyAsync(null!, input, input + ".s.wgt", Cli.Profile(Cli.DataDir()), _ => { }, default);
        using (var zip = ZipFile.OpenRead(signed.Path))
            Assert.Equal(["author-signature.xml", "config.xml", "index.html", "my js/app main.js", "signature1.xml"],
                zip.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal));
        var author = Entry(signed.Path, "author-signature.xml");
        var distributor = Entry(signed.Path, "signature1.xml");
        // Builds the exact Reference text expected: the escaped URI, the SHA-256 method, and the
        // Base64 SHA-256 of the entry's bytes.
        static string Ref(string uri, byte[] data)
            => $"<Reference URI=\"{uri}\">\n<DigestMethod Algorithm=\"http://www.w3.org/2001/04/xmlenc#sha256\"></DigestMethod>\n<DigestValue>{Convert.ToBase64String(SHA256.HashData(data))}</DigestValue>";
        foreach (var xml in new[] { author, distributor })
        {
            Assert.Contains(Ref("my%20js/app%20main.js", "go()"u8.ToArray()), xml);
            Assert.Contains("<Reference URI=\"#prop\">", xml);
            // Neither signature references any signature file, and the author signature does not
            // reference itself.
            Assert.DoesNotContain("URI=\"signature", xml);
        }
        Assert.DoesNotContain("URI=\"author-signature.xml\"", author);
        // The distributor signature covers the author signature, using the digest of its exact
        // UTF-8 bytes as stored.
        Assert.Contains(Ref("author-signature.xml", System.Text.Encoding.UTF8.GetBytes(author)), distributor);
        Assert.Contains("#role-author", author);
        Assert.Contains("#role-distributor", distributor);
    }

    [Fact]
    public void PartnerPrivilegesAreFoundInBothManifests()
    {
        Assert.True(WgtPrivileges.RequiresPartner(Widget("""<tizen:privilege name="http://developer.samsung.com/privilege/drmplay"/>""")));
        Assert.False(WgtPrivileges.RequiresPartner(Widget("""<tizen:privilege name="http://tizen.org/privilege/internet"/>""")));
        // A .tpk keeps its privileges in tizen-manifest.xml, and a partner privilege there must be
        // found as well.
        var tpk = Package("app.tpk", ("tizen-manifest.xml", """<manifest xmlns="http://tizen.org/ns/packages" package="org.example.tv"><ui-application appid="org.example.tv.ui"/><privileges><privilege>http://developer.samsung.com/privilege/sso.partner</privilege></privileges></manifest>"""));
        Assert.True(WgtPrivileges.RequiresPartner(tpk));
        Assert.Equal(new PackageIds("org.example.tv", "org.example.tv.ui"), WidgetSigner.ReadIds(tpk));
        // A package with neither manifest cannot be checked, so it throws instead of answering
        // false.
        Assert.Throws<PackageSignException>(() => WgtPrivileges.RequiresPartner(Package("bad.wgt", ("index.html", "x"))));
    }

    [Fact]
    public async Task SignUsageErrors()
    {
        var input = Widget();
        var dir = Cli.DataDir();
        File.WriteAllText(Path.Combine(dir, "app.zip"), "zip");
        foreach (var args in new[]
        {
            new[] { "sign", Path.Combine(dir, "missing.wgt"), "-o", "out.wgt", "--duids", "A1" },
            new[] { "sign", Path.Combine(dir, "app.zip"), "-o", "out.wgt", "--duids", "A1" },
            new[] { "sign", input, "-o", Path.GetDirectoryName(input) + "/./app.wgt", "--duids", "A1" },
            new[] { "sign", input, "-o", "out.wgt" },
        })
            Assert.Equal(2, (await Cli.RunAsync([.. args, "--data-dir", dir])).Code);
    }
}
