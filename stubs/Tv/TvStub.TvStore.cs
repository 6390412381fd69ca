using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Apps2Samsung.Stubs.Tv;

/// <summary>
/// Stands in for TV-Store, the Apps2Samsung app on the TV (package A2STVStore): once launched it
/// serves HTTP on the TV's port 8077: GET /status {version, armed, ownIp}, POST /arm (the signing
/// profiles in PEM, {"profiles":[{profileName, authorCertificate, authorKey, distributorCertificate,
/// distributorKey}]}, each certificate checked against its key), POST /upload?name=FILE (a package
/// that then waits for Install on the TV) and GET /log.txt (what it did, a line each).
/// </summary>
public sealed partial class TvStub
{
    public const int TvStorePort = 8077;

    private readonly List<string> _tvStoreLog = new();
    private bool _tvStoreStarted;

    /// <summary>The profiles TV-Store was last armed with, by name, in the order sent; empty until armed.</summary>
    public List<string> ArmedProfiles { get; } = new();

    /// <summary>Packages uploaded to TV-Store, waiting for Install on the TV.</summary>
    public List<TvStoreUpload> Uploads { get; } = new();

    partial void StartTvStore(string appId)
    {
        lock (_gate)
        {
            if (_tvStoreStarted || !Apps.Any(a => a.Id == appId && a.PackageId == TvStoreId)) return;
            _tvStoreStarted = true;
        }
        ServeHttp(TvStorePort, AnswerTvStore);
        TvStoreNote($"TV-Store {TvStoreVersion} started, listening on {Ip}:{TvStorePort}");
    }

    private string TvStoreVersion
    {
        get { lock (_gate) return Apps.FirstOrDefault(a => a.PackageId == TvStoreId)?.Version ?? string.Empty; }
    }

    private void AnswerTvStore(HttpListenerContext context)
    {
        using var response = context.Response;
        var request = context.Request;
        var (status, text) = (request.HttpMethod, request.Url?.AbsolutePath) switch
        {
            ("GET", "/status") => (200, JsonSerializer.Serialize(new { version = TvStoreVersion, armed = Armed, ownIp = TvStoreOwnIp ?? Ip })),
            ("POST", "/arm") => Arm(ReadBody(request)),
            ("POST", "/upload") => Upload(request.QueryString["name"], ReadBody(request)),
            ("GET", "/log.txt") => (200, TvStoreLogText()),
            _ => (404, "not found"),
        };
        var body = Encoding.UTF8.GetBytes(text);
        response.StatusCode = status;
        response.ContentType = text.StartsWith('{') ? "application/json; charset=utf-8" : "text/plain; charset=utf-8";
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }

    private bool Armed
    {
        get { lock (_gate) return ArmedProfiles.Count > 0; }
    }

    /// <summary>Takes the profiles when every certificate opens with its key; otherwise keeps what it had.</summary>
    private (int, string) Arm(byte[] body)
    {
        var names = new List<string>();
        try
        {
            using var json = JsonDocument.Parse(body);
            foreach (var profile in json.RootElement.GetProperty("profiles").EnumerateArray())
            {
                var name = profile.GetProperty("profileName").GetString() ?? string.Empty;
                foreach (var (certificate, key) in new[] { ("authorCertificate", "authorKey"), ("distributorCertificate", "distributorKey") })
                    using (X509Certificate2.CreateFromPem(profile.GetProperty(certificate).GetString(), profile.GetProperty(key).GetString())) { }
                names.Add(name);
            }
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or CryptographicException or ArgumentException)
        {
            TvStoreNote("arming refused: " + e.Message);
            return (400, "not a set of signing profiles: " + e.Message);
        }
        if (names.Count == 0) return (400, "no signing profile was sent");
        lock (_gate)
        {
            ArmedProfiles.Clear();
            ArmedProfiles.AddRange(names);
        }
        TvStoreNote($"armed with {names.Count} profile(s): {string.Join(", ", names)}");
        return (200, JsonSerializer.Serialize(new { armed = true }));
    }

    private (int, string) Upload(string? name, byte[] body)
    {
        if (string.IsNullOrWhiteSpace(name) || body.Length == 0) return (400, "an upload needs ?name= and the package");
        lock (_gate) Uploads.Add(new TvStoreUpload(Path.GetFileName(name), body));
        TvStoreNote($"received {name} ({body.Length} bytes); it waits for Install on the TV");
        return (200, JsonSerializer.Serialize(new { received = name }));
    }

    private static byte[] ReadBody(HttpListenerRequest request)
    {
        using var buffer = new MemoryStream();
        request.InputStream.CopyTo(buffer);
        return buffer.ToArray();
    }

    private void TvStoreNote(string line)
    {
        Note("tvstore: " + line);
        lock (_gate) _tvStoreLog.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}");
    }

    private string TvStoreLogText()
    {
        lock (_gate) return string.Join('\n', _tvStoreLog) + "\n";
    }
}

/// <summary>A package TV-Store received, as it was sent.</summary>
public sealed record TvStoreUpload(string Name, byte[] Content);
