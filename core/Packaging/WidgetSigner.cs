using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Apps2Samsung.Certificate;

namespace Apps2Samsung.Packaging;

/// <summary>The ids a package's manifest gives it.</summary>
public sealed record PackageIds(string PackageId, string AppId);

/// <summary>
/// W3C widget signatures as a Tizen TV checks them: author-signature.xml over every file but the
/// signature files, then signature1.xml over every file including author-signature.xml. SignedInfo
/// and the properties Object are written already in canonical form (exc-c14n and c14n 1.1 of those
/// subtrees: namespace declared on the element itself, no self-closing tags, "\n" line ends, nothing
/// to escape), so the bytes in the file are the bytes digested and signed.
/// </summary>
public static partial class WidgetSigner
{
    public const string AuthorFile = "author-signature.xml", DistributorFile = "signature1.xml";
    private const string Dsig = "http://www.w3.org/2000/09/xmldsig#", Widgets = "http://www.w3.org/ns/widgets-digsig#";

    /// <summary>Signs the package in place with the profile's two certificates.</summary>
    public static PackageIds Sign(string packagePath, SigningProfile profile)
    {
        SigningIdentity author, distributor;
        try
        {
            author = profile.LoadAuthor();
            distributor = profile.LoadDistributor();
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            throw new PackageSignException($"the certificate {profile.ProfileName} can't be read: {ex.Message}", ex);
        }
        return Sign(packagePath, author, distributor);
    }

    /// <summary>Signs the package in place as author and distributor; earlier signature files are replaced.</summary>
    public static PackageIds Sign(string packagePath, SigningIdentity author, SigningIdentity distributor) => Readable(packagePath, () =>
    {
        using var zip = ZipFile.Open(packagePath, ZipArchiveMode.Update);
        foreach (var old in zip.Entries.Where(e => IsSignatureFile(e.FullName)).ToList()) old.Delete();
        var ids = ReadIds(zip);
        var files = zip.Entries.Where(e => !e.FullName.EndsWith('/'))
            .Select(e => (e.FullName, Digest: Hash(e))).ToList();
        var authorXml = Signature("AuthorSignature", "role-author", files, author);
        Add(zip, AuthorFile, authorXml);
        files.Insert(0, (AuthorFile, SHA256.HashData(authorXml)));
        Add(zip, DistributorFile, Signature("DistributorSignature", "role-distributor", files, distributor));
        return ids;
    });

    /// <summary>The package and app id from config.xml (.wgt) or tizen-manifest.xml (.tpk).</summary>
    public static PackageIds ReadIds(string packagePath) => Readable(packagePath, () =>
    {
        using var zip = ZipFile.OpenRead(packagePath);
        return ReadIds(zip);
    });

    /// <summary>author-signature.xml and signature&lt;N&gt;.xml at the package's root.</summary>
    public static bool IsSignatureFile(string path) => SignatureName().IsMatch(path);

    /// <summary>The package's manifest: config.xml, else tizen-manifest.xml.</summary>
    internal static XDocument Manifest(ZipArchive zip)
    {
        var entry = zip.GetEntry("config.xml") ?? zip.GetEntry("tizen-manifest.xml")
            ?? throw new PackageSignException("the package holds neither config.xml nor tizen-manifest.xml.");
        using var stream = entry.Open();
        return XDocument.Load(stream);
    }

    /// <summary>Runs a read of the package, turning zip and XML errors into PackageSignException.</summary>
    internal static T Readable<T>(string packagePath, Func<T> read)
    {
        try { return read(); }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or XmlException)
        {
            throw new PackageSignException($"{Path.GetFileName(packagePath)} can't be read as a package: {ex.Message}", ex);
        }
    }

    private static PackageIds ReadIds(ZipArchive zip)
    {
        var manifest = Manifest(zip);
        // config.xml: <tizen:application id="PKG.Name" package="PKG"/>; tizen-manifest.xml:
        // <manifest package="PKG"> with a ui-/service-application appid="...".
        var application = manifest.Descendants().FirstOrDefault(e => e.Name.LocalName == "application" && e.Attribute("package") is not null);
        var packageId = (string?)application?.Attribute("package") ?? (string?)manifest.Root?.Attribute("package");
        var appId = (string?)application?.Attribute("id") ?? manifest.Descendants().Select(e => (string?)e.Attribute("appid")).FirstOrDefault(id => id is not null);
        if (string.IsNullOrEmpty(packageId) || string.IsNullOrEmpty(appId))
            throw new PackageSignException("the package's manifest names no package id and app id.");
        return new PackageIds(packageId, appId);
    }

    private static byte[] Signature(string id, string role, IEnumerable<(string Path, byte[] Digest)> files, SigningIdentity signer)
    {
        string Property(string name, string element)
            => $"<SignatureProperty Id=\"{name}\" Target=\"#{id}\">{element}</SignatureProperty>";
        var properties = $"<Object xmlns=\"{Dsig}\" Id=\"prop\"><SignatureProperties xmlns:dsp=\"http://www.w3.org/2009/xmldsig-properties\">"
            + Property("profile", $"<dsp:Profile URI=\"{Widgets}profile\"></dsp:Profile>")
            + Property("role", $"<dsp:Role URI=\"{Widgets}{role}\"></dsp:Role>")
            + Property("identifier", $"<dsp:Identifier>{Guid.NewGuid():N}</dsp:Identifier>")
            + "</SignatureProperties></Object>";
        var info = new StringBuilder($"<SignedInfo xmlns=\"{Dsig}\">\n")
            .Append("<CanonicalizationMethod Algorithm=\"http://www.w3.org/2001/10/xml-exc-c14n#\"></CanonicalizationMethod>\n")
            .Append("<SignatureMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#rsa-sha256\"></SignatureMethod>\n");
        foreach (var (path, digest) in files)
            info.Append(Reference(string.Join('/', path.Split('/').Select(Uri.EscapeDataString)), "", digest));
        info.Append(Reference("#prop", "<Transforms>\n<Transform Algorithm=\"http://www.w3.org/2006/12/xml-c14n11\"></Transform>\n</Transforms>\n",
            SHA256.HashData(Encoding.UTF8.GetBytes(properties))));
        var signedInfo = info.Append("</SignedInfo>").ToString();

        byte[] value;
        try
        {
            using var key = signer.Certificate.GetRSAPrivateKey()
                ?? throw new PackageSignException($"the certificate {signer.Certificate.Subject} has no RSA private key.");
            value = key.SignData(Encoding.UTF8.GetBytes(signedInfo), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException ex)
        {
            throw new PackageSignException($"the key of {signer.Certificate.Subject} can't sign: {ex.Message}", ex);
        }
        var chain = string.Concat(signer.Chain.Select(c => $"<X509Certificate>\n{Convert.ToBase64String(c.RawData)}\n</X509Certificate>\n"));
        return Encoding.UTF8.GetBytes($"<Signature xmlns=\"{Dsig}\" Id=\"{id}\">\n{signedInfo}\n"
            + $"<SignatureValue>\n{Convert.ToBase64String(value)}\n</SignatureValue>\n"
            + $"<KeyInfo>\n<X509Data>\n{chain}</X509Data>\n</KeyInfo>\n{properties}\n</Signature>\n");
    }

    // EscapeDataString leaves only unreserved characters, so the URI needs no XML escaping.
    private static string Reference(string uri, string transforms, byte[] digest)
        => $"<Reference URI=\"{uri}\">\n{transforms}<DigestMethod Algorithm=\"http://www.w3.org/2001/04/xmlenc#sha256\"></DigestMethod>\n"
           + $"<DigestValue>{Convert.ToBase64String(digest)}</DigestValue>\n</Reference>\n";

    private static byte[] Hash(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        return SHA256.HashData(stream);
    }

    private static void Add(ZipArchive zip, string name, byte[] content)
    {
        using var stream = zip.CreateEntry(name).Open();
        stream.Write(content);
    }

    [GeneratedRegex(@"^(author-signature|signature[1-9][0-9]*)\.xml$")]
    private static partial Regex SignatureName();
}
