using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Apps2Samsung.Stubs.Tv;

/// <summary>
/// Stands in for the TV's signature check when a package is installed (W3C widget signatures):
/// author-signature.xml and signature1.xml must both be there with their roles; each must reference
/// every file of the package (the author's list without the signature files, the distributor's with
/// author-signature.xml) with a matching SHA-256 digest, and the #prop Object; and its SignatureValue
/// must verify with the leaf certificate over SignedInfo as written (the signer writes it in canonical
/// form). Certificate chains are not checked against a root: the stand-in trusts any issuer.
/// The failure codes are this stand-in's: -36 a signature missing or malformed, -35 one that does not match.
/// </summary>
public sealed partial class TvStub
{
    private static readonly XNamespace Dsig = "http://www.w3.org/2000/09/xmldsig#";

    partial void CheckPackage(string packagePath, string packageId, ref string? failure)
        => failure ??= VerifyPackage(packagePath) ?? CheckInstallRules(packagePath, packageId);

    /// <summary>Null when both signatures check out, else the TV's failure text.</summary>
    public static string? VerifyPackage(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            return Verify(zip, "author-signature.xml", "role-author") ?? Verify(zip, "signature1.xml", "role-distributor");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            return $"package unreadable: {ex.Message}; install failed[118, -36]";
        }
    }

    private static string? Verify(ZipArchive zip, string name, string role)
    {
        var entry = zip.GetEntry(name);
        if (entry is null) return $"{name} not found; signature error. install failed[118, -36]";
        string text;
        using (var reader = new StreamReader(entry.Open(), Encoding.UTF8)) text = reader.ReadToEnd();
        try
        {
            var signature = XElement.Parse(text);
            var signedInfo = Between(text, "<SignedInfo", "</SignedInfo>");
            var properties = Between(text, "<Object", "</Object>");
            if (!properties.Contains("widgets-digsig#" + role + "\"")) return Mismatch(name, "the role is not " + role);
            var referenced = new HashSet<string>();
            foreach (var reference in signature.Descendants(Dsig + "Reference"))
            {
                var uri = (string?)reference.Attribute("URI") ?? "";
                var file = uri == "#prop" ? null : zip.GetEntry(Uri.UnescapeDataString(uri));
                if (uri != "#prop" && file is null) return Mismatch(name, uri + " is not in the package");
                using var stream = file?.Open() ?? new MemoryStream(Encoding.UTF8.GetBytes(properties));
                var digest = Convert.FromBase64String(reference.Element(Dsig + "DigestValue")?.Value ?? "");
                if (!SHA256.HashData(stream).AsSpan().SequenceEqual(digest)) return Mismatch(name, "the digest of " + uri + " does not match");
                referenced.Add(file?.FullName ?? uri);
            }
            // The author signs every file but the signature files; the distributor signs author-signature.xml too.
            var unsigned = zip.Entries.Select(e => e.FullName)
                .Where(f => !f.EndsWith('/') && !Regex.IsMatch(f, @"^signature[1-9][0-9]*\.xml$") && (role != "role-author" || f != "author-signature.xml"))
                .Append("#prop").FirstOrDefault(f => !referenced.Contains(f));
            if (unsigned is not null) return Mismatch(name, unsigned + " is not signed");
            var leaf = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(signature.Descendants(Dsig + "X509Certificate").First().Value));
            using var key = leaf.GetRSAPublicKey()!;
            var value = Convert.FromBase64String(signature.Element(Dsig + "SignatureValue")!.Value);
            return key.VerifyData(Encoding.UTF8.GetBytes(signedInfo), value, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                ? null : Mismatch(name, "the signature value does not verify");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return $"{name} malformed ({ex.Message}); signature error. install failed[118, -36]";
        }
    }

    private static string Mismatch(string name, string why) => $"{name}: {why}; signature invalid. install failed[118, -35]";

    /// <summary>The element from its start tag to its end tag, as written.</summary>
    private static string Between(string text, string start, string end)
    {
        var from = text.IndexOf(start, StringComparison.Ordinal);
        var to = text.IndexOf(end, from, StringComparison.Ordinal);
        return text[from..(to + end.Length)];
    }
}
