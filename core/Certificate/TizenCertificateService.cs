using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Apps2Samsung.Interfaces;

namespace Apps2Samsung.Certificate;

/// <summary>
/// Asks Samsung's certificate server for the author and distributor certificates: a new RSA key
/// and a CSR each, posted with the signed-in account; the answer is the certificate, then its issuer's.
/// </summary>
public sealed class TizenCertificateService
{
    private readonly HttpClient _http;
    private readonly CertificateEndpoints _endpoints;

    public TizenCertificateService(HttpClient http, CertificateEndpoints endpoints)
    {
        _http = http;
        _endpoints = endpoints;
    }

    public CertificateEndpoints Endpoints => _endpoints;

    /// <summary>
    /// Gets both certificates for the account and level, the distributor one naming the DUIDs, and
    /// writes them as the profile's p12 files (the profile stays as it was when a request fails).
    /// </summary>
    public async Task CreateAsync(SigningProfile profile, SamsungAccount account, CertificatePrivilegeLevel level,
        IReadOnlyList<string> duids, CancellationToken ct)
    {
        var author = await RequestAsync("author", _endpoints.Author, "CN=" + account.Email, [], account, level, ct);
        var distributor = await RequestAsync("distributor", _endpoints.Distributor, "CN=TizenSDK",
            [.. duids.Select(duid => SigningProfile.DuidUriPrefix + duid), "URN:tizen:packageid="], account, level, ct);
        profile.Save(author, distributor, Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
    }

    private async Task<SigningIdentity> RequestAsync(string kind, string endpoint, string subject, IReadOnlyList<string> uris,
        SamsungAccount account, CertificatePrivilegeLevel level, CancellationToken ct)
    {
        // Not disposed: the certificate made below keeps using the key.
        var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        if (uris.Count > 0) request.CertificateExtensions.Add(SubjectAlternativeUris(uris));
        using var form = new MultipartFormDataContent
        {
            { new StringContent(account.AccessToken), "access_token" },
            { new StringContent(account.UserId), "user_id" },
            { new StringContent("VD"), "platform" },
            { new StringContent(level.ToString()), "privilege_level" },
            { new StringContent("Individual"), "developer_type" },
            { new ByteArrayContent(Encoding.ASCII.GetBytes(request.CreateSigningRequestPem())), "csr", kind + ".csr" },
        };
        using var response = await _http.PostAsync(endpoint, form, ct);
        var answer = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Samsung's certificate server refused the {kind} certificate ({(int)response.StatusCode}): {answer.Trim()}");
        var certificates = new X509Certificate2Collection();
        try
        {
            certificates.ImportFromPem(answer);
        }
        catch (CryptographicException ex)
        {
            throw new InvalidOperationException($"Samsung's certificate server answered the {kind} request with no readable certificate: {ex.Message}", ex);
        }
        if (certificates.Count == 0)
            throw new InvalidOperationException($"Samsung's certificate server answered the {kind} request with no certificate.");
        var leaf = certificates[0].CopyWithPrivateKey(key);
        if (leaf.NotBefore > DateTime.Now) throw new CertificateNotYetValidException(new CertificateNotYetValidResult(leaf.NotBefore));
        return new SigningIdentity(leaf, [leaf, .. certificates.Skip(1)]);
    }

    /// <summary>A subject-alternative-name extension of URIs (GeneralName tag 6, IA5String).</summary>
    private static X509Extension SubjectAlternativeUris(IEnumerable<string> uris)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            foreach (var uri in uris) writer.WriteCharacterString(UniversalTagNumber.IA5String, uri, new Asn1Tag(TagClass.ContextSpecific, 6));
        }
        return new X509Extension("2.5.29.17", writer.Encode(), false);
    }
}
