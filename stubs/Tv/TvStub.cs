using System.Net;

namespace Apps2Samsung.Stubs.Tv;

/// <summary>
/// Stand-in for a Samsung Tizen TV in Developer Mode, on one loopback address: the REST API on
/// 8001, sdbd on 26101 (only for connections from the Developer IP), the shell commands the CLI
/// sends, the install staging folder, and the TV-Store app (8077, relay 26201) and the debug agent
/// (8078) once they are installed and launched. It keeps its apps in memory. Not a TV: it
/// answers the way the CLI's code expects a TV to, so the CLI can run here.
/// </summary>
public sealed partial class TvStub : IAsyncDisposable
{
    public const string TvStoreId = "A2STVStore";

    private readonly List<IAsyncDisposable> _running = new();
    private readonly object _gate = new();

    private TvStub(Options options)
    {
        Ip = options.Get("ip", "127.0.0.10");
        Name = options.Get("name", "Living Room TV");
        Model = options.Get("model", "QE55Q80T");
        Duid = options.Get("duid", "DUID" + IPAddress.Parse(Ip).GetAddressBytes()[3].ToString("D3") + "ABCDEFGH");
        Tizen = options.Get("tizen", "6.0");
        DeveloperMode = options.Get("developer-mode", "1");
        DeveloperIp = options.Get("developer-ip", "127.0.0.2");
        Relay = options.Get("relay", "on") == "on";
        MisreportedDeveloperIp = options.Get("misreport-developer-ip");
        RefusedIds = options.TryGetValue("refuse-id", out var refused) ? refused.ToHashSet() : new();
        Staging = Directory.CreateTempSubdirectory("tv-staging-").FullName;
        Apps.Add(new TvApp("org.tizen.browser", "Internet", "6.0.1", "org.tizen", Removable: false, Store: true));
        Apps.Add(new TvApp("com.samsung.tv.store", "Samsung Apps", "5.2.0", "com.samsung", Removable: false, Store: true));
        Apps.Add(new TvApp("YouTubeTV.Tizen", "YouTube", "2.1.4", "YouTubeTV", Removable: true, Store: true));
        if (options.Get("tvstore") == "installed")
            Apps.Add(new TvApp(TvStoreId + ".Store", "TV-Store", "0.4.0", TvStoreId, Removable: true, Store: false));
    }

    public string Ip { get; }
    public string Name { get; }
    public string Model { get; }
    public string Duid { get; }
    public string Tizen { get; }
    public string DeveloperMode { get; set; }
    public string DeveloperIp { get; set; }
    public bool Relay { get; set; }

    /// <summary>The Developer IP the REST API reports instead of the one sdbd accepts, when set (a TV can misreport).</summary>
    public string? MisreportedDeveloperIp { get; set; }

    public HashSet<string> RefusedIds { get; }

    /// <summary>The install staging folder: /home/owner/share/tmp/sdk_tools/tmp/ on a TV.</summary>
    public string Staging { get; }

    public List<TvApp> Apps { get; } = new();

    /// <summary>The app ids launched and not stopped since.</summary>
    public HashSet<string> Running { get; } = new();

    /// <summary>What the TV did, one line each, for a test to read.</summary>
    public List<string> Log { get; } = new();

    public static async Task<TvStub> StartAsync(Options options)
    {
        var tv = new TvStub(options);
        await tv.StartSdbAsync();
        await tv.StartRestAsync();
        await tv.StartRelayAsync();
        return tv;
    }

    public static async Task<TvStub> StartAsync(params string[] args) => await StartAsync(Options.Parse(args));

    /// <summary>After `0 was_execute`: TV-Store and the debug agent start serving when they are launched.</summary>
    partial void OnLaunched(string appId)
    {
        StartTvStore(appId);
        StartAgent(appId);
    }

    /// <summary>TV-Store's HTTP port 8077, when the app launched is TV-Store.</summary>
    partial void StartTvStore(string appId);

    /// <summary>The debug agent's HTTP port 8078, when the app launched is the agent.</summary>
    partial void StartAgent(string appId);

    /// <summary>Answers HTTP on a port of the TV until the stand-in stops.</summary>
    private void ServeHttp(int port, Action<HttpListenerContext> answer)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://{Ip}:{port}/");
        listener.Start();
        var loop = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
                try { answer(context); }
                catch (Exception e) when (e is HttpListenerException or IOException) { }
            }
        });
        lock (_gate) _running.Add(new HttpService(listener, loop));
    }

    public void Note(string line)
    {
        lock (_gate) Log.Add(line);
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var running in _running) await running.DisposeAsync();
        try { Directory.Delete(Staging, true); } catch (IOException) { }
    }
}

/// <summary>One app the TV has; Author is the author certificate it was installed with.</summary>
public sealed record TvApp(string Id, string Name, string Version, string PackageId, bool Removable, bool Store, string? Author = null);

/// <summary>Stops an HTTP service of the stand-in and waits for its loop.</summary>
internal sealed class HttpService(HttpListener listener, Task loop) : IAsyncDisposable
{
    public async ValueTask DisposeAsync()
    {
        listener.Close();
        await loop;
    }
}
