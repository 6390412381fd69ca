namespace Apps2Samsung.Certificate;

/// <summary>The PEM text of one profile's certificates and keys.</summary>
public sealed record SigningCertificatePemEntry(string ProfileName, string AuthorCertificate, string AuthorKey,
    string DistributorCertificate, string DistributorKey);

/// <summary>Profiles in PEM form, the chosen one first: what TV-Store is armed with.</summary>
public sealed record SigningCertificatePemSet(IReadOnlyList<SigningCertificatePemEntry> Profiles);

public static class SigningCertificatePem
{
    public static IReadOnlyList<SigningProfile> ProfilesIn(IEnumerable<string> stores)
        => throw new NotImplementedException("Signing certificates: `cert` listing and `cert --prepare`, Samsung and Tizen");

    public static SigningProfile? FindProfileCovering(string store, string? duid, string? level)
        => throw new NotImplementedException("Signing certificates: `cert` listing and `cert --prepare`, Samsung and Tizen");

    public static SigningCertificatePemSet OpenAll(SigningProfile chosen, IEnumerable<SigningProfile> all)
        => throw new NotImplementedException("Signing certificates: `cert` listing and `cert --prepare`, Samsung and Tizen");
}
