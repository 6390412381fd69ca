using System.Net;
using System.Text;
using System.Text.Json;

namespace Apps2Samsung.Stubs.Tv;

/// <summary>
/// Stands in for a Samsung TV's REST API on port 8001: GET /api/v2/ answers the TV's record,
/// shaped as Samsung's TVs shape it ({"device": {...}, "name", "type", "uri", "version"}), with
/// the name, model, Developer Mode, Developer IP and Wi-Fi MAC as this stand-in holds them now.
/// </summary>
public sealed partial class TvStub
{
    private const int RestApiPort = 8001;

    /// <summary>The REST API on 8001.</summary>
    private Task StartRestAsync()
    {
        ServeHttp(RestApiPort, Answer);
        return Task.CompletedTask;
    }

    private void Answer(HttpListenerContext context)
    {
        using var response = context.Response;
        if (context.Request.HttpMethod != "GET" || context.Request.Url?.AbsolutePath is not ("/api/v2/" or "/api/v2"))
        {
            response.StatusCode = 404;
            return;
        }
        Note("rest GET /api/v2/");
        var id = "uuid:" + Duid.ToLowerInvariant();
        var body = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["device"] = new Dictionary<string, string>
            {
                ["OS"] = "Tizen",
                ["developerIP"] = MisreportedDeveloperIp ?? DeveloperIp,
                ["developerMode"] = DeveloperMode,
                ["id"] = id,
                ["ip"] = Ip,
                ["modelName"] = Model,
                ["name"] = Name,
                ["networkType"] = "wireless",
                ["type"] = "Samsung SmartTV",
                ["wifiMac"] = Mac,
            },
            ["id"] = id,
            ["name"] = Name,
            ["remote"] = "1.0",
            ["type"] = "Samsung SmartTV",
            ["uri"] = $"http://{Ip}:{RestApiPort}/api/v2/",
            ["version"] = "2.0.25",
        });
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }

    /// <summary>A MAC made from the address, so each stand-in TV has its own.</summary>
    private string Mac => "5C:49:7D:" + string.Join(':', IPAddress.Parse(Ip).GetAddressBytes()[1..].Select(b => b.ToString("X2")));
}
