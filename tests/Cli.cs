/*
 * Shared helpers for every test. They run the program's dispatcher in process with the console
 * captured, write signing profiles with chosen DUIDs and expiry, and create empty temporary data
 * folders. Console.SetOut and SetError are process-wide, which is why the assembly attribute turns
 * off parallel test runs.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Apps2Samsung.Certificate;
using Apps2Samsung.Cli;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Apps2Samsung.Tests;

/// <summary>Runs a command line through the program's own dispatcher and captures what it prints.</summary>
public static class Cli
{
    public static async Task<(int Code, string Out, string Err)> RunAsync(params string[] args)
    {
        var (stdout, stderr) = (new StringWriter(), new StringWriter());
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        Console.SetOut(stdout);
        Console.SetError(stderr);
        // The console is swapped only for this call and put back in finally, even if the command
        // throws.
        try
        {
            var code = await Program.RunAsync(args);
            return (code, stdout.ToString(), stderr.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldErr);
        }
    }

    /// <summary>A profile in the data folder's store: an author with an e-mail, a distributor naming the DUIDs.</summary>
    public static SigningProfile Profile(string dataDir, string name = "Samsung - Public", int daysLeft = 300, params string[] duids)
    {
        // Self-signed, valid from 400 days ago until daysLeft days ahead; a daysLeft below zero
        // gives an expired certificate.
        X509Certificate2 Make(string subject, Action<SubjectAlternativeNameBuilder> names)
        {
            var request = new CertificateRequest(subject, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            names(san);
            request.CertificateExtensions.Add(san.Build());
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-400), DateTimeOffset.UtcNow.AddDays(daysLeft));
        }
        var author = Make("CN=Me", n => n.AddEmailAddress("me@example.com"));
        // Each DUID becomes a URI entry "URN:tizen:deviceid=" plus the DUID in the distributor's
        // subjectAltName.
        var distributor = Make("CN=Distributor", n => { foreach (var d in duids) n.AddUri(new Uri("URN:tizen:deviceid=" + d)); });
        var profile = new SigningProfile(Path.Combine(dataDir, "Certificate", name));
        // Each certificate is its own one-element chain.
        profile.Save(new(author, [author]), new(distributor, [distributor]), "secret");
        return profile;
    }

    /// <summary>A fresh data folder for one test.</summary>
    public static string DataDir() => Directory.CreateTempSubdirectory("a2s-test-").FullName;
}
