using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Apps2Samsung.Stubs.TizenSdk;

/// <summary>
/// Stand-in for Tizen Studio's certificate folder (tools/certificate-generator/certificates under
/// the SDK folder), with keys made fresh on every run: the developer CA and its private key, and
/// the distributor signers of each level (legacy 2012 and new 2022; platform only new), each with
/// its own CA, under Tizen Studio's signer password.
/// </summary>
public static class TizenSdkStub
{
    public const string SignerPassword = "tizenpkcs12passfordsigner";

    /// <summary>Writes the folder under <paramref name="sdk"/> and returns it.</summary>
    public static string Write(string sdk)
    {
        var folder = Path.Combine(sdk, "tools", "certificate-generator", "certificates");
        Directory.CreateDirectory(Path.Combine(folder, "developer"));
        using (var developerKey = RSA.Create(2048))
        using (var developer = Ca("CN=Tizen Developers CA (stand-in)", developerKey))
        {
            File.WriteAllText(Path.Combine(folder, "developer", "tizen-developer-ca.cer"), developer.ExportCertificatePem() + "\n");
            File.WriteAllText(Path.Combine(folder, "developer", "tizen-developer-ca-privatekey.pem"), developerKey.ExportRSAPrivateKeyPem() + "\n");
        }
        foreach (var (chain, file) in new[] { ("2012", "tizen-distributor-signer.p12"), ("2022", "tizen-distributor-signer-new.p12") })
        {
            using var caKey = RSA.Create(2048);
            using var ca = Ca($"CN=Tizen Distributors CA {chain} (stand-in)", caKey);
            foreach (var level in new[] { "public", "partner", "platform" })
            {
                // Platform has no legacy signer.
                if (level == "platform" && chain == "2012") continue;
                using var key = RSA.Create(2048);
                var request = new CertificateRequest($"CN=Tizen {level} distributor signer {chain} (stand-in)", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
                using var signer = request.Create(ca, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(10), RandomNumberGenerator.GetBytes(16));
                using var withKey = signer.CopyWithPrivateKey(key);
                using var caOnly = X509CertificateLoader.LoadCertificate(ca.RawData);
                Directory.CreateDirectory(Path.Combine(folder, "distributor", level));
                File.WriteAllBytes(Path.Combine(folder, "distributor", level, file),
                    new X509Certificate2Collection { withKey, caOnly }.Export(X509ContentType.Pkcs12, SignerPassword)!);
            }
        }
        return folder;
    }

    private static X509Certificate2 Ca(string subject, RSA key)
    {
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(20));
    }
}
