/*
 * Serves the sign-in and certificate routes from a background loop that StartAsync begins after
 * the constructor has set the listener prefix and made the self-signed CA. Each request runs on
 * its own task and is routed by path. Tokens made by sign-in stay in a concurrent map that the
 * issuing routes check against the posted user id. DisposeAsync closes the listener and awaits
 * that loop before it disposes the CA.
 */
using System.Collections.Concurrent;
using System.Formats.Asn1;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Apps2Samsung.Stubs.Samsung;

/// <summary>
/// Stand-in for Samsung's account sign-in and Tizen certificate server, on one loopback address.
/// GET /signin sends the browser on to its redirect_uri with a new access token, user id and
/// e-mail. POST /apis/v2/authors and /apis/v2/distributors take the multipart form the CLI posts,
/// check the token, sign the CSR with a CA made at start (the distributor certificate gets the
/// CSR's URN:tizen:deviceid= names) and answer the certificate, then the CA, in PEM.
/// </summary>
public sealed class SamsungStub : IAsyncDisposable
{
    public const string Email = "tv.owner@example.com";

    private static readonly Asn1Tag UriTag = new(TagClass.ContextSpecific, 6);

    private readonly HttpListener _listener = new();
    private readonly X509Certificate2 _ca;
    private readonly ConcurrentDictionary<string, string> _tokens = new();
    private Task _serving = Task.CompletedTask;

    private SamsungStub(Options options)
    {
        BaseUrl = $"http://{options.Get("ip", "127.0.0.4")}:{options.Get("port", "4795")}";
        _listener.Prefixes.Add(BaseUrl + "/");
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Samsung stand-in certificate CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        _ca = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(20));
    }

    public string BaseUrl { get; }

    public static Task<SamsungStub> StartAsync(params string[] args) => StartAsync(Options.Parse(args));

    public static Task<SamsungStub> StartAsync(Options options)
    {
        var stub = new SamsungStub(options);
        stub._listener.Start();
        stub._serving = stub.ServeAsync();
        return Task.FromResult(stub);
    }

    public async ValueTask DisposeAsync()
    {
        _listener.Close();
        await _serving;
        _ca.Dispose();
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            switch (context.Request.Url!.AbsolutePath)
            {
                case "/signin":
                    SignIn(context.Request, response);
                    break;
                case "/apis/v2/authors":
                    await IssueAsync(context.Request, response, distributor: false);
                    break;
                case "/apis/v2/distributors":
                    await IssueAsync(context.Request, response, distributor: true);
                    break;
                default:
                    await AnswerAsync(response, 404, "not found");
                    break;
            }
        }
        catch (Exception ex)
        {
            await AnswerAsync(response, 500, ex.Message);
        }
        finally
        {
            response.Close();
        }
    }

    /// <summary>The sign-in page: every visit is a new sign-in of the same account.</summary>
    private void SignIn(HttpListenerRequest request, HttpListenerResponse response)
    {
        var back = request.QueryString["redirect_uri"];
        if (string.IsNullOrEmpty(back))
        {
            response.StatusCode = 400;
            return;
        }
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var user = RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString();
        _tokens[token] = user;
        response.Redirect($"{back}{(back.Contains('?') ? '&' : '?')}access_token={token}&user_id={user}&email={Uri.EscapeDataString(Email)}");
    }

    private async Task IssueAsync(HttpListenerRequest request, HttpListenerResponse response, bool distributor)
    {
        var form = await ReadFormAsync(request);
        string Field(string name) => form.TryGetValue(name, out var value) ? value.Text : string.Empty;
        if (!_tokens.TryGetValue(Field("access_token"), out var user) || user != Field("user_id"))
        {
            await AnswerAsync(response, 401, "access token not valid for this user");
            return;
        }
        if (Field("privilege_level") is not ("Public" or "Partner") || Field("platform") != "VD")
        {
            await AnswerAsync(response, 400, "platform VD and privilege_level Public or Partner expected");
            return;
        }
        var csr = form.Values.FirstOrDefault(v => v.File is not null).Text;
        if (csr is null)
        {
            await AnswerAsync(response, 400, "no CSR file");
            return;
        }
        var asked = CertificateRequest.LoadSigningRequestPem(csr, HashAlgorithmName.SHA256,
            CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions, RSASignaturePadding.Pkcs1);
        var duids = distributor
            ? asked.CertificateExtensions.Where(e => e.Oid?.Value == "2.5.29.17").SelectMany(Uris)
                .Where(u => u.StartsWith("URN:tizen:deviceid=", StringComparison.Ordinal)).ToList()
            : [];
        var issued = new CertificateRequest(asked.SubjectName, asked.PublicKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        issued.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        issued.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        if (duids.Count > 0) issued.CertificateExtensions.Add(SubjectAlternativeUris(duids));
        using var certificate = issued.Create(_ca, DateTimeOffset.Now.AddMinutes(-5), DateTimeOffset.Now.AddYears(5), RandomNumberGenerator.GetBytes(16));
        await AnswerAsync(response, 200, certificate.ExportCertificatePem() + "\n" + _ca.ExportCertificatePem() + "\n");
    }

    /// <summary>The fields of a multipart/form-data body by name, with the file name when the part is a file.</summary>
    private static async Task<Dictionary<string, (string? File, string Text)>> ReadFormAsync(HttpListenerRequest request)
    {
        var fields = new Dictionary<string, (string? File, string Text)>();
        var boundary = MediaTypeHeaderValue.Parse(request.ContentType ?? "").Parameters
            .FirstOrDefault(p => p.Name == "boundary")?.Value?.Trim('"');
        if (boundary is null) return fields;
        // Latin-1 keeps every byte as one character; the CSR is PEM text anyway.
        using var reader = new StreamReader(request.InputStream, Encoding.Latin1);
        var body = await reader.ReadToEndAsync();
        foreach (var part in body.Split("--" + boundary).Skip(1))
        {
            if (part.StartsWith("--")) break;
            var split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (split < 0) continue;
            var disposition = part[..split].Split("\r\n")
                .FirstOrDefault(h => h.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase));
            if (disposition is null) continue;
            var header = ContentDispositionHeaderValue.Parse(disposition["Content-Disposition:".Length..].Trim());
            var text = part[(split + 4)..];
            if (text.EndsWith("\r\n")) text = text[..^2];
            fields[header.Name?.Trim('"') ?? ""] = (header.FileName?.Trim('"'), text);
        }
        return fields;
    }

    private static IEnumerable<string> Uris(X509Extension san)
    {
        var names = new AsnReader(san.RawData, AsnEncodingRules.DER).ReadSequence();
        var uris = new List<string>();
        while (names.HasData)
        {
            if (names.PeekTag() == UriTag) uris.Add(names.ReadCharacterString(UniversalTagNumber.IA5String, UriTag));
            else names.ReadEncodedValue();
        }
        return uris;
    }

    private static X509Extension SubjectAlternativeUris(IEnumerable<string> uris)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            foreach (var uri in uris) writer.WriteCharacterString(UniversalTagNumber.IA5String, uri, UriTag);
        }
        return new X509Extension("2.5.29.17", writer.Encode(), false);
    }

    private static async Task AnswerAsync(HttpListenerResponse response, int status, string text)
    {
        response.StatusCode = status;
        response.ContentType = "text/plain; charset=utf-8";
        await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(text));
    }
}
