using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Apps2Samsung.Certificate;

/// <summary>
/// Tizen certificates (no Samsung account, no TV named): the author certificate is made here and
/// signed by Tizen Studio's developer CA; the distributor is the SDK's own signer of the level.
/// </summary>
public static class TizenSdkCertificates
{
    /// <summary>The password Tizen Studio ships its distributor signers with.</summary>
    public const string SignerPassword = "tizenpkcs12passfordsigner";

    /// <summary>tools/certificate-generator/certificates under APPS2SAMSUNG_TIZEN_SDK, else under ~/tizen-studio.</summary>
    public static string Folder
    {
        get
        {
            var sdk = Environment.GetEnvironmentVariable("APPS2SAMSUNG_TIZEN_SDK");
            if (string.IsNullOrWhiteSpace(sdk))
                sdk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "tizen-studio");
            return Path.Combine(sdk, "tools", "certificate-generator", "certificates");
        }
    }

    /// <summary>The profile of the store, reused while usable unless <paramref name="force"/>, else made from the SDK's files.</summary>
    public static SigningProfile Ensure(string store, TizenProfile tizen, bool force)
    {
        var profile = new SigningProfile(Path.Combine(store, tizen.ProfileName));
        if (!force && profile.TryRead()?.Usable == true) return profile;

        var signerFile = SdkFile("distributor", tizen.Level.ToString().ToLowerInvariant(),
            tizen.Chain == TizenSignerChain.New ? "tizen-distributor-signer-new.p12" : "tizen-distributor-signer.p12");
        var distributor = SigningIdentity.From(X509CertificateLoader.LoadPkcs12CollectionFromFile(signerFile, SignerPassword,
            X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet), signerFile);
        var ca = X509CertificateLoader.LoadCertificateFromFile(SdkFile("developer", "tizen-developer-ca.cer"));
        using var caKey = RSA.Create();
        caKey.ImportFromPem(File.ReadAllText(SdkFile("developer", "tizen-developer-ca-privatekey.pem")));

        profile.Save(Author(ca, caKey), distributor, Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
        return profile;
    }

    /// <summary>A new author certificate from the developer CA, valid as long as the CA (ten years at most).</summary>
    private static SigningIdentity Author(X509Certificate2 ca, RSA caKey)
    {
        // Not disposed: the certificate keeps using the key.
        var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Apps2Samsung, OU=Tizen author", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        // A day back so a TV whose clock is a little behind already takes it.
        var from = DateTimeOffset.Now.AddDays(-1);
        var until = DateTimeOffset.Now.AddYears(10);
        if (from < ca.NotBefore) from = ca.NotBefore;
        if (until > ca.NotAfter) until = ca.NotAfter;
        var certificate = request.Create(ca.SubjectName, X509SignatureGenerator.CreateForRSA(caKey, RSASignaturePadding.Pkcs1),
            from, until, RandomNumberGenerator.GetBytes(16)).CopyWithPrivateKey(key);
        return new SigningIdentity(certificate, [certificate, ca]);
    }

    private static string SdkFile(params string[] parts)
    {
        var path = Path.Combine([Folder, .. parts]);
        return File.Exists(path) ? path
            : throw new InvalidOperationException($"Tizen Studio's certificate file {path} is missing: install Tizen Studio's certificate manager, " +
                "or set APPS2SAMSUNG_TIZEN_SDK to the Tizen Studio folder.");
    }
}
