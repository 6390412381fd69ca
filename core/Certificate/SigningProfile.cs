using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Apps2Samsung.Certificate;

/// <summary>A certificate with its private key, and its chain from it up (the leaf first).</summary>
public sealed record SigningIdentity(X509Certificate2 Certificate, IReadOnlyList<X509Certificate2> Chain)
{
    /// <summary>The certificate with a private key in a p12's certificates, and its issuers among them.</summary>
    public static SigningIdentity From(X509Certificate2Collection all, string file)
    {
        var leaf = all.FirstOrDefault(c => c.HasPrivateKey)
            ?? throw new InvalidOperationException($"{file} holds no private key.");
        // The chain is walked by issuer, so the order inside the file does not matter.
        var chain = new List<X509Certificate2> { leaf };
        while (all.FirstOrDefault(c => c.SubjectName.RawData.AsSpan().SequenceEqual(chain[^1].IssuerName.RawData)
                   && !chain.Contains(c)) is { } issuer)
            chain.Add(issuer);
        return new SigningIdentity(leaf, chain);
    }
}

/// <summary>
/// A readable profile as far as choosing it goes: the span in which both certificates are valid
/// (local time) and the DUIDs its distributor certificate names.
/// </summary>
public sealed record SigningProfileSummary(DateTime NotBefore, DateTime NotAfter, IReadOnlyList<string> Duids)
{
    public bool Usable => NotBefore <= DateTime.Now && DateTime.Now <= NotAfter;

    /// <summary>Usable, and names the DUID (compared without regard to case).</summary>
    public bool Covers(string duid) => Usable && Duids.Contains(duid, StringComparer.OrdinalIgnoreCase);
}

/// <summary>One folder of the certificate store: author.p12, distributor.p12 and password.txt.</summary>
public sealed class SigningProfile
{
    public const string AuthorFile = "author.p12", DistributorFile = "distributor.p12", PasswordFile = "password.txt";

    public SigningProfile(string profileDir)
    {
        ProfileDir = profileDir;
    }

    public string ProfileDir { get; }

    public string ProfileName => Path.GetFileName(ProfileDir);

    public bool Exists => File.Exists(Path.Combine(ProfileDir, AuthorFile)) && File.Exists(Path.Combine(ProfileDir, DistributorFile));

    public string Password => File.ReadAllText(Path.Combine(ProfileDir, PasswordFile)).Trim();

    public SigningIdentity LoadAuthor() => Load(AuthorFile);

    public SigningIdentity LoadDistributor() => Load(DistributorFile);

    /// <summary>Writes the two identities as the profile's p12 files under one password.</summary>
    public void Save(SigningIdentity author, SigningIdentity distributor, string password)
    {
        Directory.CreateDirectory(ProfileDir);
        File.WriteAllBytes(Path.Combine(ProfileDir, AuthorFile), Export(author, password));
        File.WriteAllBytes(Path.Combine(ProfileDir, DistributorFile), Export(distributor, password));
        File.WriteAllText(Path.Combine(ProfileDir, PasswordFile), password);
    }

    /// <summary>Its validity and DUIDs; null when the profile is missing or cannot be opened.</summary>
    public SigningProfileSummary? TryRead()
    {
        if (!Exists) return null;
        try
        {
            var (author, distributor) = (LoadAuthor().Certificate, LoadDistributor().Certificate);
            return new SigningProfileSummary(
                author.NotBefore > distributor.NotBefore ? author.NotBefore : distributor.NotBefore,
                author.NotAfter < distributor.NotAfter ? author.NotAfter : distributor.NotAfter,
                DuidsOf(distributor));
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or InvalidOperationException or AsnContentException)
        {
            return null;
        }
    }

    /// <summary>How a distributor certificate names a TV: a subject-alternative-name URI with the TV's DUID.</summary>
    public const string DuidUriPrefix = "URN:tizen:deviceid=";

    /// <summary>The DUIDs of the certificate's subject-alternative-name URIs <c>URN:tizen:deviceid=DUID</c>.</summary>
    public static IReadOnlyList<string> DuidsOf(X509Certificate2 certificate)
    {
        if (certificate.Extensions["2.5.29.17"] is not { } san) return [];
        // GeneralNames: a SEQUENCE of choices; a URI is the context-specific tag 6 over IA5String.
        var uriTag = new Asn1Tag(TagClass.ContextSpecific, 6);
        var names = new AsnReader(san.RawData, AsnEncodingRules.DER).ReadSequence();
        var duids = new List<string>();
        while (names.HasData)
        {
            if (names.PeekTag() != uriTag)
            {
                names.ReadEncodedValue();
                continue;
            }
            var uri = names.ReadCharacterString(UniversalTagNumber.IA5String, uriTag);
            if (uri.StartsWith(DuidUriPrefix, StringComparison.OrdinalIgnoreCase)) duids.Add(uri[DuidUriPrefix.Length..]);
        }
        return duids;
    }

    private SigningIdentity Load(string file)
        => SigningIdentity.From(X509CertificateLoader.LoadPkcs12CollectionFromFile(Path.Combine(ProfileDir, file), Password,
            X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet), $"{file} of {ProfileName}");

    private static byte[] Export(SigningIdentity identity, string password)
    {
        var collection = new X509Certificate2Collection();
        foreach (var certificate in identity.Chain) collection.Add(certificate);
        if (!identity.Chain.Contains(identity.Certificate)) collection.Insert(0, identity.Certificate);
        return collection.Export(X509ContentType.Pkcs12, password)!;
    }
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
