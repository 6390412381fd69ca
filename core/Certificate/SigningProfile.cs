namespace Apps2Samsung.Certificate;

/// <summary>One folder of the certificate store: author.p12, distributor.p12 and password.txt.</summary>
public sealed class SigningProfile
{
    public SigningProfile(string profileDir)
    {
        ProfileDir = profileDir;
    }

    public string ProfileDir { get; }
}

/// <summary>The levels of a Tizen (SDK) distributor certificate.</summary>
public enum TizenCertificateLevel
{
    Public,
    Partner,
    Platform,
}

/// <summary>The SDK distributor signer generation: 2012 (legacy) or 2022 (new).</summary>
public enum TizenSignerChain
{
    Legacy,
    New,
}

/// <summary>A Tizen profile of the store: "Tizen - Public", "Tizen - Platform New", …</summary>
public sealed record TizenProfile(TizenCertificateLevel Level, TizenSignerChain Chain)
{
    public string ProfileName => $"Tizen - {Level}{(Chain == TizenSignerChain.New ? " New" : "")}";
}

/// <summary>The Samsung profile a command signs with.</summary>
public sealed record EnsuredProfile(string ProfileName, bool Created);
