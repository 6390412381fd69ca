using Apps2Samsung.Certificate;
using Apps2Samsung.Interfaces;

namespace Apps2Samsung.Cli.Commands;

/// <summary>
/// The certificate every signing command uses: which kind and level the options and the desktop
/// settings pick, and the profile that is found or made for it.
/// </summary>
public static class Certificates
{
    private const string Issue = "Signing certificates: `cert` listing and `cert --prepare`, Samsung and Tizen";

    /// <summary>--partner, else the desktop app's preference.</summary>
    public static string Preference(CliServices s) => s.Options.Partner ? "Partner" : s.Desktop.CertificatePreference;

    public static CertificatePrivilegeLevel Level(CliServices s) => CertificatePreference.ResolveLevel(Preference(s), false);

    /// <summary>--tizen-cert, or the desktop app's Tizen setting unless --samsung-cert.</summary>
    public static bool UseTizen(CliServices s)
        => s.Options.TizenCert || (s.Desktop.CertificateKind == "Tizen" && !s.Options.SamsungCert);

    /// <summary>The level word after --tizen-cert, else Partner with --partner or when the package needs it.</summary>
    public static TizenCertificateLevel TizenLevel(CliServices s, bool needsPartner) => s.Options.TizenLevel switch
    {
        "public" => TizenCertificateLevel.Public,
        "partner" => TizenCertificateLevel.Partner,
        "platform" => TizenCertificateLevel.Platform,
        _ => s.Options.Partner || needsPartner ? TizenCertificateLevel.Partner : TizenCertificateLevel.Public,
    };

    /// <summary>--tizen-chain, else legacy where the level has it; platform has only the new signer.</summary>
    public static TizenSignerChain Chain(CliServices s, TizenCertificateLevel level)
        => level == TizenCertificateLevel.Platform || s.Options.TizenChain == "new" ? TizenSignerChain.New : TizenSignerChain.Legacy;

    /// <summary>Every Tizen profile the store can hold.</summary>
    public static IEnumerable<TizenProfile> TizenProfiles()
        => from level in Enum.GetValues<TizenCertificateLevel>()
           from chain in Enum.GetValues<TizenSignerChain>()
           where level != TizenCertificateLevel.Platform || chain == TizenSignerChain.New
           select new TizenProfile(level, chain);

    public static Task<(SigningProfile, TizenProfile)> EnsureTizenAsync(CliServices s, TizenCertificateLevel level)
        => throw new NotImplementedException(Issue);

    public static Task<(SigningProfile, string?, EnsuredProfile)> EnsureAsync(CliServices s, string? ip, CertificatePrivilegeLevel level, CancellationToken ct)
        => throw new NotImplementedException(Issue);

    public static Task<(SigningProfile, string?, EnsuredProfile)> EnsureForDuidAsync(CliServices s, string duid, CertificatePrivilegeLevel level, CancellationToken ct)
        => throw new NotImplementedException(Issue);

    public static ProfileState Describe(CertificatePrivilegeLevel level) => throw new NotImplementedException(Issue);

    public static ProfileState DescribeTizen(TizenCertificateLevel level, TizenSignerChain chain) => throw new NotImplementedException(Issue);

    /// <summary>One profile of the store as `cert` lists it.</summary>
    public sealed class ProfileState
    {
        public string Level { get; init; } = string.Empty;
        public bool Exists { get; init; }
        public bool Usable { get; init; }
        public string? ValidFrom { get; init; }
        public string? ValidUntil { get; init; }
        public IReadOnlyList<string> Duids { get; init; } = [];
    }
}
