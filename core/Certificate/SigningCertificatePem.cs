using System.Security.Cryptography.X509Certificates;
using Apps2Samsung.Interfaces;

namespace Apps2Samsung.Certificate;

/// <summary>
/// The PEM text of one profile's certificates and keys. Each certificate text is its chain, the
/// leaf first; each key is PKCS#8.
/// </summary>
public sealed record SigningCertificatePemEntry(string ProfileName, string AuthorCertificate, string AuthorKey,
    string DistributorCertificate, string DistributorKey);

/// <summary>Profiles in PEM form, the chosen one first: what TV-Store is armed with.</summary>
public sealed record SigningCertificatePemSet(IReadOnlyList<SigningCertificatePemEntry> Profiles);

/// <summary>The stored profiles as TV-Store needs them.</summary>
public static class SigningCertificatePem
{
    /// <summary>Every profile folder of the stores that holds both certificates, by name.</summary>
    public static IReadOnlyList<SigningProfile> ProfilesIn(IEnumerable<string> stores)
        => [.. stores.Where(Directory.Exists)
            .SelectMany(store => Directory.GetDirectories(store).Order(StringComparer.Ordinal))
            .Select(dir => new SigningProfile(dir))
            .Where(profile => profile.Exists)];

    /// <summary>
    /// The usable Samsung profile that names the DUID, Public before Partner; only the one of
    /// <paramref name="level"/> ("Public" or "Partner") when given.
    /// </summary>
    public static SigningProfile? FindProfileCovering(string store, string? duid, string? level)
    {
        if (string.IsNullOrWhiteSpace(duid)) return null;
        return new[] { CertificatePrivilegeLevel.Public, CertificatePrivilegeLevel.Partner }
            .Where(l => level is null || string.Equals(l.ToString(), level, StringComparison.OrdinalIgnoreCase))
            .Select(l => new SigningProfile(Path.Combine(store, CertificateProvisioningService.ProfileName(l))))
            .FirstOrDefault(profile => profile.TryRead()?.Covers(duid) == true);
    }

    /// <summary>The chosen profile, then every other usable one of <paramref name="all"/>.</summary>
    public static SigningCertificatePemSet OpenAll(SigningProfile chosen, IEnumerable<SigningProfile> all)
    {
        var others = all.Where(p => !string.Equals(Path.GetFullPath(p.ProfileDir), Path.GetFullPath(chosen.ProfileDir), StringComparison.Ordinal))
            .Where(p => p.TryRead()?.Usable == true);
        return new SigningCertificatePemSet([.. new[] { chosen }.Concat(others).Select(Open)]);
    }

    private static SigningCertificatePemEntry Open(SigningProfile profile)
    {
        var (author, distributor) = (profile.LoadAuthor(), profile.LoadDistributor());
        return new SigningCertificatePemEntry(profile.ProfileName, Certificates(author), Key(author), Certificates(distributor), Key(distributor));
    }

    private static string Certificates(SigningIdentity identity)
        => string.Concat(identity.Chain.Select(c => c.ExportCertificatePem() + "\n"));

    private static string Key(SigningIdentity identity)
    {
        using var key = identity.Certificate.GetRSAPrivateKey()
            ?? throw new InvalidOperationException(identity.Certificate.Subject + " has no RSA key.");
        return key.ExportPkcs8PrivateKeyPem() + "\n";
    }
}
