using System.IO.Compression;
using System.Net.Http.Json;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Apps2Samsung.Sdb;

namespace Apps2Samsung.Agent;

/// <summary>One file in the TV's install staging folder, as the agent lists it.</summary>
public sealed class DebugAgentStagedFile
{
    public string Name { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
    public long Size { get; init; }
    public DateTimeOffset? Modified { get; init; }
    public bool IsPackage => Name.EndsWith(".wgt", StringComparison.OrdinalIgnoreCase) || Name.EndsWith(".tpk", StringComparison.OrdinalIgnoreCase);
}

/// <summary>The staging folder as the agent lists it.</summary>
public sealed class DebugAgentStaging
{
    public IReadOnlyList<DebugAgentStagedFile> Files { get; init; } = [];
    public IEnumerable<DebugAgentStagedFile> Packages => Files.Where(f => f.IsPackage);
    public long PackageBytes => Packages.Sum(f => f.Size);
    public IReadOnlyList<string> Errors { get; init; } = [];
}

/// <summary>What a clear did: the packages deleted, and "name: reason" for each one that was not.</summary>
public sealed class DebugAgentClearResult
{
    public IReadOnlyList<DebugAgentStagedFile> Deleted { get; init; } = [];
    public IReadOnlyList<string> Failed { get; init; } = [];
    public long FreedBytes => Deleted.Sum(f => f.Size);
}

/// <summary>The agent could not be put on the TV; Key names the text to show.</summary>
public sealed class DebugAgentInstallException : Exception
{
    public DebugAgentInstallException(string key, string message, Exception? inner = null) : base(message, inner)
    {
        Key = key;
    }

    public string Key { get; }
}

/// <summary>
/// The debug agent on the TV, on its port 8078: this product's own app (core/Agent, embedded
/// here and built into a .wgt when a TV needs it) whose service lists and deletes files in the
/// install staging folder.
/// </summary>
public sealed class DebugAgentClient : IAsyncDisposable
{
    private const string PackageId = "A2SDbgAgt", AppId = PackageId + ".Agent";
    private const int Port = 8078;

    /// <summary>How long a launched agent gets to answer /version.</summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(20);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The first agent version with GET /staging.</summary>
    public static readonly Version StagingSince = new(1, 1);

    /// <summary>The first agent version with POST /staging/delete.</summary>
    public static readonly Version StagedDeleteSince = new(1, 2);

    /// <summary>The version of the agent this build carries: its config.xml's.</summary>
    private static readonly Version BuildVersion = Version.Parse(
        (string)XDocument.Parse(Resource("config.xml")).Root!.Attribute("version")!);

    private readonly HttpClient _http;

    private DebugAgentClient(string ip)
    {
        _http = new HttpClient { BaseAddress = new Uri($"http://{ip}:{Port}/") };
    }

    /// <summary>The version the running agent reported.</summary>
    public Version AgentVersion { get; private set; } = new(0, 0);
    public bool SupportsStaging => AgentVersion >= StagingSince;
    public bool SupportsStagedDelete => AgentVersion >= StagedDeleteSince;

    /// <summary>
    /// Attaches to the agent on the TV: installs it through <paramref name="install"/> (the .wgt's
    /// path and a line reporter; true when the install went through) when the TV lacks it or has an
    /// older one than this build's, launches it and reads its version. A running agent that reports
    /// an older version is replaced once too. An agent that is still older afterwards is returned
    /// as it is, so the caller can say what it can't do.
    /// </summary>
    /// <exception cref="DebugAgentInstallException">the install failed, or the agent did not start.</exception>
    public static async Task<DebugAgentClient> AttachCurrentAsync(InProcessSdbEngine sdb, string ip, Func<string, Action<string>, Task<bool>> install,
        Action<string> message, IProgress<string> progress, CancellationToken ct)
    {
        var agent = new DebugAgentClient(ip);
        try
        {
            var onTv = TizenInstalledApps.ParseOrThrow(await sdb.AppsAsync(ip)).FirstOrDefault(a => a.TizenId == AppId);
            var installed = false;
            if (onTv is null || ParseVersion(onTv.Version) < BuildVersion)
            {
                message(onTv is null
                    ? $"Installing the debug agent v{BuildVersion} on the TV…"
                    : $"The debug agent on the TV is v{onTv.Version}; replacing it with v{BuildVersion}…");
                await agent.InstallAsync(install, message, ct);
                installed = true;
            }
            await agent.StartAsync(sdb, ip, progress, ct);
            if (!installed && agent.AgentVersion < BuildVersion)
            {
                message($"The debug agent running on the TV is v{agent.AgentVersion}; replacing it with v{BuildVersion}…");
                await agent.InstallAsync(install, message, ct);
                await agent.StartAsync(sdb, ip, progress, ct);
            }
            return agent;
        }
        catch
        {
            await agent.DisposeAsync();
            throw;
        }
    }

    /// <summary>The staging folder's files; entries the agent could not read are in Errors.</summary>
    public async Task<DebugAgentStaging> ListStagingAsync(CancellationToken ct)
        => await SendAsync<DebugAgentStaging>(HttpMethod.Get, "staging", null, ct);

    /// <summary>Deletes one file of the listing.</summary>
    /// <exception cref="InvalidOperationException">the agent could not delete it, or did not answer.</exception>
    public async Task DeleteStagedFileAsync(DebugAgentStagedFile file, CancellationToken ct)
        => await SendAsync<JsonElement>(HttpMethod.Post, "staging/delete", new { path = file.Path }, ct);

    /// <summary>Deletes every package in the staging folder; other files stay.</summary>
    public async Task<DebugAgentClearResult> ClearStagingAsync(CancellationToken ct)
        => await SendAsync<DebugAgentClearResult>(HttpMethod.Post, "staging/clear", new { }, ct);

    /// <summary>Stops the agent (POST /quit); an agent that is not running is fine.</summary>
    public async ValueTask DisposeAsync()
    {
        await QuitAsync();
        _http.Dispose();
    }

    /// <summary>Builds this build's agent package and hands it to the install callback.</summary>
    private async Task InstallAsync(Func<string, Action<string>, Task<bool>> install, Action<string> message, CancellationToken ct)
    {
        // A running agent would go on serving as the old version after the install.
        await QuitAsync();
        var folder = Directory.CreateTempSubdirectory("a2s-agent-");
        try
        {
            var wgt = Path.Combine(folder.FullName, PackageId + ".wgt");
            using (var zip = ZipFile.Open(wgt, ZipArchiveMode.Create))
            {
                foreach (var name in new[] { "config.xml", "index.html", "service.js" })
                {
                    await using var entry = new StreamWriter(zip.CreateEntry(name).Open());
                    await entry.WriteAsync(Resource(name).Replace("{{version}}", BuildVersion.ToString()));
                }
            }
            bool done;
            try { done = await install(wgt, message); }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                throw new DebugAgentInstallException("errAgentInstallFailed", e.Message, e);
            }
            if (!done) throw new DebugAgentInstallException("errAgentInstallFailed", "the install did not go through");
        }
        finally
        {
            try { folder.Delete(true); } catch (IOException) { }
        }
    }

    /// <summary>Launches the agent over SDB and waits until it answers /version.</summary>
    private async Task StartAsync(InProcessSdbEngine sdb, string ip, IProgress<string> progress, CancellationToken ct)
    {
        progress.Report("agentStarting");
        var launch = await sdb.LaunchAsync(ip, AppId);
        if (launch.ExitCode != 0)
            throw new DebugAgentInstallException("errAgentNotStarted", launch.Error ?? launch.Output.Trim());
        var deadline = DateTime.UtcNow + StartTimeout;
        while (true)
        {
            using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                attempt.CancelAfter(TimeSpan.FromSeconds(2));
                try
                {
                    var answer = await _http.GetFromJsonAsync<JsonElement>("version", attempt.Token);
                    AgentVersion = ParseVersion(answer.GetProperty("version").GetString());
                    return;
                }
                catch (Exception e) when (!ct.IsCancellationRequested &&
                    e is HttpRequestException or OperationCanceledException or JsonException or InvalidOperationException or KeyNotFoundException)
                {
                    // Not serving yet.
                }
            }
            if (DateTime.UtcNow > deadline)
                throw new DebugAgentInstallException("errAgentNotStarted", $"nothing answered on {_http.BaseAddress!.Authority} within {StartTimeout.TotalSeconds:0} s");
            await Task.Delay(500, ct);
        }
    }

    private async Task QuitAsync()
    {
        using var quick = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try { (await _http.PostAsync("quit", null, quick.Token)).Dispose(); }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            // Not running.
        }
    }

    /// <summary>One request; an answer other than 2xx throws with the agent's error text.</summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // With its length rather than chunked, which every small HTTP server reads.
        using var request = new HttpRequestMessage(method, path)
        {
            Content = body is null ? null : new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        try
        {
            using var response = await _http.SendAsync(request, ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                var error = text;
                try { error = JsonDocument.Parse(text).RootElement.GetProperty("error").GetString() ?? text; }
                catch (Exception e) when (e is JsonException or InvalidOperationException or KeyNotFoundException) { }
                throw new InvalidOperationException($"The debug agent answered {(int)response.StatusCode} to {path}: {error}");
            }
            return JsonSerializer.Deserialize<T>(text, Json) ?? throw new InvalidOperationException($"The debug agent sent nothing for {path}.");
        }
        catch (Exception e) when (e is HttpRequestException or JsonException || (e is TaskCanceledException && !ct.IsCancellationRequested))
        {
            throw new InvalidOperationException($"The debug agent on {_http.BaseAddress!.Host} did not answer {path}: {e.Message}", e);
        }
    }

    /// <summary>"1.2.0" as a version; none or anything else is 0.0, older than every agent.</summary>
    private static Version ParseVersion(string? text) => Version.TryParse(text, out var version) ? version : new Version(0, 0);

    private static string Resource(string name)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Agent/" + name)
            ?? throw new InvalidOperationException($"The debug agent's {name} is missing from this build.");
        return new StreamReader(stream).ReadToEnd();
    }
}
