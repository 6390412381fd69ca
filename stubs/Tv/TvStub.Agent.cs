using System.Net;
using System.Text.Json;

namespace Apps2Samsung.Stubs.Tv;

// Stands in for the Apps2Samsung Debug agent running on the TV (core/Agent's service.js): once its
// app is installed and launched, HTTP on port 8078 lists and deletes files in the staging folder
// that sdb pushes fill, answering the version of the agent package installed; POST /quit stops it.
public sealed partial class TvStub
{
    /// <summary>The debug agent's app id.</summary>
    public const string AgentId = "A2SDbgAgt.Agent";

    private const int AgentPort = 8078;

    /// <summary>The running agent's listener; null while it is not running.</summary>
    private HttpService? _agent;

    /// <summary>Completes when the agent that last quit has closed its port.</summary>
    private Task _agentStopped = Task.CompletedTask;

    /// <summary>
    /// Names of staging files the agent may not delete, as a file owned by another user on a TV
    /// (a clear then reports them as failed).
    /// </summary>
    public HashSet<string> LockedStaging { get; } = new();

    partial void StartAgent(string appId)
    {
        if (appId != AgentId) return;
        // An agent that was just told to quit finishes stopping first, so its port is free.
        Task stopping;
        lock (_gate) stopping = _agentStopped;
        stopping.Wait();
        lock (_gate)
        {
            // Launching a running app only brings it to the front: the running one keeps its version.
            if (_agent is not null) return;
            var version = Apps.First(a => a.Id == AgentId).Version;
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://{Ip}:{AgentPort}/");
            listener.Start();
            _agent = new HttpService(listener, Task.Run(() => ServeAgentAsync(listener, version)));
            _running.Add(_agent);
        }
        Note("agent: serving on " + AgentPort);
    }

    private async Task ServeAgentAsync(HttpListener listener, string version)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            var (request, path) = (context.Request, context.Request.Url!.AbsolutePath);
            Note($"agent: {request.HttpMethod} {path}");
            var body = await new StreamReader(request.InputStream).ReadToEndAsync();
            var quit = (request.HttpMethod, path) == ("POST", "/quit");
            var (status, answer) = (request.HttpMethod, path) switch
            {
                ("GET", "/version") => (200, (object)new { version }),
                ("GET", "/staging") => (200, new { files = StagedFiles(), errors = Array.Empty<string>() }),
                ("POST", "/staging/delete") => DeleteStaged(body),
                ("POST", "/staging/clear") => ClearStaging(),
                ("POST", "/quit") => (200, new { ok = true }),
                _ => (404, new { error = "no such route" }),
            };
            var stopped = new TaskCompletionSource();
            if (quit)
            {
                // Not running from here on, before the answer reaches the host.
                lock (_gate)
                {
                    _agent = null;
                    _agentStopped = stopped.Task;
                    Running.Remove(AgentId);
                }
                Note("agent: stopped");
            }
            try
            {
                using var response = context.Response;
                response.StatusCode = status;
                // .NET's HttpListener at times drops a kept-alive connection between two requests.
                response.KeepAlive = false;
                response.ContentType = "application/json; charset=utf-8";
                var bytes = JsonSerializer.SerializeToUtf8Bytes(answer);
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes);
            }
            catch (HttpListenerException) { }
            if (quit)
            {
                listener.Close();
                stopped.SetResult();
                return;
            }
        }
    }

    /// <summary>The staging folder's files as the agent lists them, by name.</summary>
    private List<StagedFile> StagedFiles() => Directory.GetFiles(Staging).Order(StringComparer.Ordinal)
        .Select(f => new FileInfo(f))
        .Select(f => new StagedFile(f.Name, StagingPath + f.Name, f.Length, f.LastWriteTimeUtc.ToString("o")))
        .ToList();

    private (int, object) DeleteStaged(string body)
    {
        string? path = null;
        try { path = JsonDocument.Parse(body).RootElement.GetProperty("path").GetString(); }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException) { }
        var file = path is null ? null : StagingFile(path);
        if (file is null) return (400, new { error = "not a file in " + StagingPath });
        if (!File.Exists(file)) return (500, new { error = $"ENOENT: no such file or directory, unlink '{path}'" });
        if (LockedStaging.Contains(Path.GetFileName(file))) return (500, new { error = $"EACCES: permission denied, unlink '{path}'" });
        File.Delete(file);
        Note("agent: deleted " + Path.GetFileName(file));
        return (200, new { deleted = path });
    }

    /// <summary>Deletes every .wgt and .tpk; other files stay.</summary>
    private (int, object) ClearStaging()
    {
        var (deleted, failed) = (new List<StagedFile>(), new List<string>());
        foreach (var file in StagedFiles().Where(f => f.name.EndsWith(".wgt", StringComparison.OrdinalIgnoreCase) || f.name.EndsWith(".tpk", StringComparison.OrdinalIgnoreCase)))
        {
            if (LockedStaging.Contains(file.name))
            {
                failed.Add($"{file.name}: EACCES: permission denied, unlink '{file.path}'");
                continue;
            }
            File.Delete(Path.Combine(Staging, file.name));
            deleted.Add(file);
            Note("agent: deleted " + file.name);
        }
        return (200, new { deleted, failed });
    }

    /// <summary>One entry of GET /staging, with the agent's lower-case field names.</summary>
    private sealed record StagedFile(string name, string path, long size, string modified);
}
