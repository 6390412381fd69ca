using Apps2Samsung.Certificate;
using Apps2Samsung.Interfaces;
using Apps2Samsung.Sdb;

namespace Apps2Samsung.Cli.Commands;

/// <summary>
/// The certificate every signing command uses: which kind and level the options and the desktop
/// settings pick, and the profile that is found or made for it.
/// </summary>
public static class Certificates
{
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

    /// <summary>The Tizen profile of the level (and the chain the options pick), reused while usable, remade with --force-login.</summary>
    public static Task<(SigningProfile, TizenProfile)> EnsureTizenAsync(CliServices s, TizenCertificateLevel level)
    {
        var tizen = new TizenProfile(level, Chain(s, level));
        var profile = TizenSdkCertificates.Ensure(CliPaths.CertificateStore, tizen, s.Config.ForceSamsungLogin);
        return Task.FromResult((profile, tizen));
    }

    /// <summary>Reads the TV's DUID over SDB, then finds or makes the Samsung profile that covers it.</summary>
    public static async Task<(SigningProfile, string?, EnsuredProfile)> EnsureAsync(CliServices s, string? ip, CertificatePrivilegeLevel level, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(ip))
            throw new InvalidOperationException("A Samsung certificate is made for a TV: name it with --tv <ip> or --duids <DUID>.");
        s.Out.Progress($"Reading the DUID of {ip}…");
        var duid = await TizenDuidReader.ReadAsync(s.Sdb, ip, attempts: 3, s.Out.Progress);
        return await EnsureForDuidAsync(s, duid, level, ct);
    }

    /// <summary>
    /// The usable profile of the level that covers the DUID, else (or with --force-login) a Samsung
    /// sign-in and a new one covering it, the DUIDs it covered before and the manual DUIDs.
    /// </summary>
    public static async Task<(SigningProfile, string?, EnsuredProfile)> EnsureForDuidAsync(CliServices s, string duid, CertificatePrivilegeLevel level, CancellationToken ct)
    {
        var manual = s.Config.ManualDuids.Split([',', ';', ' ', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var (profile, created) = await s.Provisioning.EnsureAsync(CliPaths.CertificateStore, level, duid, manual, s.Config.ForceSamsungLogin, ct);
        return (profile, duid, new EnsuredProfile(profile.ProfileName, created));
    }

    public static ProfileState Describe(CertificatePrivilegeLevel level)
        => State(level.ToString(), Path.Combine(CliPaths.CertificateStore, CertificateProvisioningService.ProfileName(level)));

    public static ProfileState DescribeTizen(TizenCertificateLevel level, TizenSignerChain chain)
    {
        var name = new TizenProfile(level, chain).ProfileName;
        return State(name, Path.Combine(CliPaths.CertificateStore, name));
    }

    private static ProfileState State(string label, string dir)
    {
        var profile = new SigningProfile(dir);
        var read = profile.TryRead();
        return new ProfileState
        {
            Level = label,
            Exists = profile.Exists,
            Usable = read?.Usable == true,
            ValidFrom = read?.NotBefore.ToString("yyyy-MM-dd"),
            ValidUntil = read?.NotAfter.ToString("yyyy-MM-dd"),
            Duids = read?.Duids ?? [],
        };
    }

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
