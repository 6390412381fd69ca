using Apps2Samsung.Interfaces;

namespace Apps2Samsung.Certificate;

/// <summary>Finds or makes the Samsung profile that covers a TV.</summary>
public sealed class CertificateProvisioningService
{
    private readonly TizenCertificateService _certificates;
    private readonly BrowserSamsungLogin _login;

    public CertificateProvisioningService(TizenCertificateService certificates, BrowserSamsungLogin login)
    {
        _certificates = certificates;
        _login = login;
    }

    /// <summary>The store folder of a Samsung level: "Samsung - Public", "Samsung - Partner".</summary>
    public static string ProfileName(CertificatePrivilegeLevel level) => "Samsung - " + level;

    /// <summary>
    /// The level's profile when it is usable and covers <paramref name="duid"/> and every one of
    /// <paramref name="moreDuids"/> (unless <paramref name="force"/>); else a sign-in and a new one
    /// covering the DUID, the DUIDs the profile named before and <paramref name="moreDuids"/>.
    /// Created says which.
    /// </summary>
    public async Task<(SigningProfile Profile, bool Created)> EnsureAsync(string store, CertificatePrivilegeLevel level,
        string duid, IEnumerable<string> moreDuids, bool force, CancellationToken ct)
    {
        var profile = new SigningProfile(Path.Combine(store, ProfileName(level)));
        var before = profile.TryRead();
        if (!force && before is not null && moreDuids.Prepend(duid).All(before.Covers)) return (profile, false);

        var duids = new[] { duid }.Concat(before?.Duids ?? []).Concat(moreDuids)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var account = await _login.SignInAsync(_certificates.Endpoints.SignIn, ct);
        await _certificates.CreateAsync(profile, account, level, duids, ct);
        return (profile, true);
    }
}
