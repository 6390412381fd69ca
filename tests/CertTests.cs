/*
 * Tests the cert command's listing and --prepare paths for Samsung and Tizen signing profiles, and
 * the helpers that decide whether a stored profile covers a DUID and which privilege level
 * applies. Samsung tests point the command at a local sign-in server through
 * APPS2SAMSUNG_CERT_SERVER and complete sign-in by fetching the address it prints. Tizen tests
 * point APPS2SAMSUNG_TIZEN_SDK at a generated SDK folder. Whether a profile was reused or remade
 * is told by comparing author.p12 bytes. The environment variables stay set for later tests, which
 * works because tests run one at a time.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using Apps2Samsung.Certificate;
using Apps2Samsung.Cli;
using Apps2Samsung.Interfaces;
using Apps2Samsung.Stubs.Samsung;
using Apps2Samsung.Stubs.TizenSdk;

namespace Apps2Samsung.Tests;

public class CertTests
{
    /// <summary>
    /// Lazy, so the SDK folder is written once on first use and then shared by every Tizen test.
    /// </summary>
    private static readonly Lazy<string> Sdk = new(() =>
    {
        var dir = Cli.DataDir();
        TizenSdkStub.Write(dir);
        return dir;
    });

    /// <summary>Cli.RunAsync that opens the sign-in address, once printed, as a browser would.</summary>
    private static async Task<(int Code, string Out, string Err)> SignInAsync(params string[] args)
    {
        // Same capture as Cli.RunAsync, but stderr is polled every 50 ms while the command runs so
        // that the sign-in address can be answered.
        var (stdout, stderr) = (new StringWriter(), new StringWriter());
        // The command writes to stderr while this loop reads it. The loop locks on err, the same
        // object the synchronized writer guards its writes with.
        var err = TextWriter.Synchronized(stderr);
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        Console.SetOut(stdout);
        Console.SetError(err);
        try
        {
            // Not awaited yet, so the loop can watch the output while the command runs.
            var run = Program.RunAsync(args);
            while (!run.IsCompleted)
            {
                string text;
                lock (err) text = stderr.ToString();
                // The sign-in server listens on 127.0.0.4. Fetching the first such address
                // completes sign-in as a browser would.
                if (Regex.Match(text, @"http://127\.0\.0\.4\S+") is { Success: true } url)
                {
                    using var http = new HttpClient();
                    (await http.GetAsync(url.Value)).EnsureSuccessStatusCode();
                    // Only one sign-in is answered per run; after that the loop just awaits the
                    // result.
                    break;
                }
                await Task.Delay(50);
            }
            return (await run, stdout.ToString(), stderr.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldErr);
        }
    }

    /// <summary>
    /// Every cert run uses --no-browser and a 3-second sign-in limit, so a sign-in nobody answers
    /// fails quickly with exit 1.
    /// </summary>
    private static string[] Cert(string dir, params string[] more)
        => ["cert", "--data-dir", dir, "--no-browser", "--login-timeout", "3", .. more];

    [Fact]
    public async Task SamsungProfilesAreMadeAfterSignInReusedAndRemade()
    {
        await using var samsung = await SamsungStub.StartAsync("--ip", "127.0.0.4", "--port", "4796");
        Environment.SetEnvironmentVariable("APPS2SAMSUNG_CERT_SERVER", samsung.BaseUrl);
        var dir = Cli.DataDir();
        var author = Path.Combine(dir, "Certificate", "Samsung - Public", "author.p12");
        // A fresh folder lists both Samsung levels as none.
        var empty = await Cli.RunAsync(Cert(dir));
        Assert.Contains("Public: none", empty.Out);
        Assert.Contains("Partner: none", empty.Out);
        // A Samsung --prepare with neither DUIDs nor a TV is a usage error, exit 2.
        Assert.Equal(2, (await Cli.RunAsync(Cert(dir, "--prepare"))).Code);

        // The ready line names only A1, yet the JSON at the end shows B2 stored in the same
        // profile.
        var made = await SignInAsync(Cert(dir, "--prepare", "--duids", "A1,B2"));
        Assert.Equal((0, "Samsung - Public is ready and covers DUID A1."), (made.Code, made.Out.Trim()));
        var first = File.ReadAllBytes(author);
        // Covered: no sign-in happens, so the three seconds without one do not fail it.
        Assert.Equal(0, (await Cli.RunAsync(Cert(dir, "--prepare", "--duids", "b2"))).Code);
        // Lowercase b2 matches the stored B2, and the keystore is byte-identical, so the profile
        // was reused.
        Assert.Equal(first, File.ReadAllBytes(author));

        // --force-login asks for a sign-in even when the DUID is covered. With nobody fetching the
        // address, it fails after the 3 seconds.
        var timeout = await Cli.RunAsync(Cert(dir, "--prepare", "--duids", "A1", "--force-login"));
        Assert.Equal(1, timeout.Code);
        Assert.Contains("No Samsung sign-in within 3 seconds", timeout.Err);
        Assert.Equal(0, (await SignInAsync(Cert(dir, "--prepare", "--duids", "A1", "--force-login"))).Code);
        // The forced sign-in remakes the profile with new key bytes.
        Assert.NotEqual(first, File.ReadAllBytes(author));
        // A DUID it does not name, beside one it does, signs in again; the new profile keeps the earlier ones.
        Assert.Equal(0, (await SignInAsync(Cert(dir, "--prepare", "--duids", "A1,C3"))).Code);
        // Partner is a separate profile with its own sign-in, so D4 does not join the Public one.
        Assert.Equal(0, (await SignInAsync(Cert(dir, "--prepare", "--duids", "D4", "--partner"))).Code);

        using var json = JsonDocument.Parse((await Cli.RunAsync(Cert(dir, "--json"))).Out);
        var profiles = json.RootElement.GetProperty("profiles").EnumerateArray()
            .Select(p => p.GetProperty("level") + ":" + string.Join(",", p.GetProperty("duids").EnumerateArray()));
        // Public keeps A1 and B2 from before and adds C3; Partner holds only D4.
        Assert.Equal(["Public:A1,B2,C3", "Partner:D4"], profiles);
    }

    /// <summary>A profile of two self-signed certificates valid until <paramref name="until"/>, naming the DUIDs.</summary>
    private static void Store(string dir, string name, DateTimeOffset until, params string[] duids)
    {
        // Builds subjectAltName by hand. It is a DER sequence with one IA5String per DUID, each
        // tagged context-specific 6, the uniformResourceIdentifier choice of X.509.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new AsnWriter(AsnEncodingRules.DER);
        using (san.PushSequence())
        {
            foreach (var duid in duids)
                san.WriteCharacterString(UniversalTagNumber.IA5String, "URN:tizen:deviceid=" + duid, new Asn1Tag(TagClass.ContextSpecific, 6));
        }
        request.CertificateExtensions.Add(new X509Extension("2.5.29.17", san.Encode(), false));
        // Valid for the two years ending at until, so a past until yields an expired profile.
        var certificate = request.CreateSelfSigned(until.AddYears(-2), until);
        // The same certificate serves as both the author and the distributor identity.
        var identity = new SigningIdentity(certificate, [certificate]);
        new SigningProfile(Path.Combine(dir, "Certificate", name)).Save(identity, identity, "secret");
    }

    [Fact]
    public async Task OnlyAUsableProfileNamingTheDuidCovers()
    {
        var dir = Cli.DataDir();
        var store = Path.Combine(dir, "Certificate");
        Store(dir, "Samsung - Public", DateTimeOffset.Now.AddYears(1), "A1");
        Store(dir, "Samsung - Partner", DateTimeOffset.Now.AddDays(-1), "A1", "B2");
        // The DUID match ignores case, and a null level accepts any level.
        Assert.EndsWith("Samsung - Public", SigningCertificatePem.FindProfileCovering(store, "a1", null)?.ProfileDir);
        // Asking for Partner finds nothing, because the only Partner profile has expired.
        Assert.Null(SigningCertificatePem.FindProfileCovering(store, "A1", "Partner"));
        // Only the expired profile names B2, so nothing covers it.
        Assert.Null(SigningCertificatePem.FindProfileCovering(store, "B2", null));
        Assert.Matches(@"Partner: valid .*\(expired", (await Cli.RunAsync(Cert(dir))).Out);
        // The expired Partner profile names B2 but is not reused: a sign-in is asked for.
        var expired = await Cli.RunAsync(Cert(dir, "--prepare", "--partner", "--duids", "B2"));
        // Exit 1 comes from the sign-in timeout, after the sign-in prompt was printed.
        Assert.Equal(1, expired.Code);
        Assert.Contains("Sign in to Samsung", expired.Err);
    }

    /// <summary>
    /// kind is written to settings.json as CertificateKind, and profile is the folder expected, or
    /// null when a usage error is expected. Kind Tizen makes a plain --prepare build a Tizen
    /// profile, while --samsung-cert turns that back to Samsung, which without DUIDs exits with 2.
    /// </summary>
    [Theory]
    [InlineData("", "Tizen - Public", "--tizen-cert")]
    [InlineData("", "Tizen - Partner", "--tizen-cert", "--partner")]
    [InlineData("", "Tizen - Platform New", "--tizen-cert", "platform")]
    [InlineData("", "Tizen - Partner New", "--tizen-cert", "partner", "--tizen-chain", "new")]
    [InlineData("Tizen", "Tizen - Public")]
    [InlineData("Tizen", null, "--samsung-cert")]
    public async Task TizenLevelAndChainFollowTheOptions(string kind, string? profile, params string[] args)
    {
        Environment.SetEnvironmentVariable("APPS2SAMSUNG_TIZEN_SDK", Sdk.Value);
        var dir = Cli.DataDir();
        File.WriteAllText(Path.Combine(dir, "settings.json"), $$"""{"CertificateKind":"{{kind}}"}""");
        var run = await Cli.RunAsync(Cert(dir, ["--prepare", .. args]));
        // Samsung without --tv or --duids is a usage error.
        Assert.Equal(profile is null ? 2 : 0, run.Code);
        if (profile is null) return;
        Assert.StartsWith(profile + " is ready", run.Out);
        var made = new SigningProfile(Path.Combine(dir, "Certificate", profile));
        // Expected distributor subject from the folder name: the third word lowercased plus a
        // year. For example, "Tizen - Partner New" gives "partner distributor signer 2022", and a
        // name without New gives 2012.
        var signer = profile.Split(' ')[2].ToLowerInvariant() + " distributor signer " + (profile.EndsWith("New") ? "2022" : "2012");
        Assert.Contains(signer, made.LoadDistributor().Certificate.Subject);
        // Chain[1] is the certificate above the author in the chain.
        Assert.Contains("Tizen Developers CA", made.LoadAuthor().Chain[1].Subject);
    }

    [Fact]
    public async Task TizenProfilesAreListedReusedAndRemadeWithForceLogin()
    {
        Environment.SetEnvironmentVariable("APPS2SAMSUNG_TIZEN_SDK", Sdk.Value);
        var dir = Cli.DataDir();
        var author = Path.Combine(dir, "Certificate", "Tizen - Public New", "author.p12");
        string[] prepare = ["--prepare", "--tizen-cert", "--tizen-chain", "new"];
        Assert.Equal(0, (await Cli.RunAsync(Cert(dir, prepare))).Code);
        var first = File.ReadAllBytes(author);
        // A second identical --prepare reuses the profile, so the bytes are unchanged.
        Assert.Equal(0, (await Cli.RunAsync(Cert(dir, prepare))).Code);
        Assert.Equal(first, File.ReadAllBytes(author));
        // For Tizen, --force-login remakes the profile without any sign-in server.
        Assert.Equal(0, (await Cli.RunAsync(Cert(dir, [.. prepare, "--force-login"]))).Code);
        Assert.NotEqual(first, File.ReadAllBytes(author));
        var list = await Cli.RunAsync(Cert(dir));
        // Tizen profiles are listed by folder name, apart from the Samsung Public and Partner
        // lines.
        Assert.Contains("Tizen - Public New: valid", list.Out);
        Assert.Contains("Public: none", list.Out);
    }

    /// <summary>
    /// Cases: an empty preference gives Public, "platform" gives Partner, and a package that needs
    /// Partner wins over a Public preference.
    /// </summary>
    [Theory]
    [InlineData("", false, CertificatePrivilegeLevel.Public)]
    [InlineData("platform", false, CertificatePrivilegeLevel.Partner)]
    [InlineData("Public", true, CertificatePrivilegeLevel.Partner)]
    public void PreferenceAndPackageResolveTheLevel(string preference, bool needsPartner, CertificatePrivilegeLevel level)
        => Assert.Equal(level, CertificatePreference.ResolveLevel(preference, needsPartner));
}
