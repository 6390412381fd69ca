/*
 * Serves a folder tree over HttpListener in the shape of GitHub's releases API and release
 * downloads, answering each request on its own task, matching path segments to directories
 * ignoring case and giving 404 for anything else.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Apps2Samsung.Stubs.GitHub;

/// <summary>
/// Stand-in for GitHub's releases API (api.github.com) and its release downloads
/// (github.com/&lt;owner&gt;/&lt;repo&gt;/releases/download/…), serving a folder: every
/// ROOT/&lt;owner&gt;/&lt;repo&gt;/&lt;tag&gt;/ is a release holding the files in it, published when its
/// newest file was written. A file ROOT/&lt;owner&gt;/&lt;repo&gt;/&lt;tag&gt;.downloads.json
/// (<c>{"&lt;file&gt;": count}</c>) gives the files' download counts; without it they are 0.
/// Answers <c>GET /repos/&lt;owner&gt;/&lt;repo&gt;/releases</c> (newest tag first, per_page honoured),
/// <c>GET /repos/&lt;owner&gt;/&lt;repo&gt;/releases/tags/&lt;tag&gt;</c> and GET or HEAD of
/// <c>/&lt;owner&gt;/&lt;repo&gt;/releases/download/&lt;tag&gt;/&lt;file&gt;</c> (with Last-Modified).
/// Names are matched ignoring case, as GitHub does for owners and repositories.
/// </summary>
public sealed partial class GitHubStub : IAsyncDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _serving;

    private GitHubStub(Options options)
    {
        Root = Path.GetFullPath(options.Get("root", "."));
        BaseUrl = $"http://{options.Get("ip", "127.0.0.3")}:{options.Get("port", "8080")}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _serving = ServeAsync();
    }

    public string Root { get; }

    /// <summary>http://&lt;ip&gt;:&lt;port&gt;, the base of both the API and the downloads.</summary>
    public string BaseUrl { get; }

    public static Task<GitHubStub> StartAsync(Options options) => Task.FromResult(new GitHubStub(options));

    public static Task<GitHubStub> StartAsync(params string[] args) => StartAsync(Options.Parse(args));

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var parts = context.Request.Url!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (parts is ["repos", var owner, var repo, "releases"] && Repo(owner, repo) is { } dir)
            {
                // Unlike GitHub, no page parameter is read and no Link header is sent, so only the
                // first page is ever served.
                var perPage = int.TryParse(context.Request.QueryString["per_page"], out var n) ? Math.Clamp(n, 1, 100) : 30;
                Json(response, 200, Tags(dir).Take(perPage).Select(t => Release(dir, t)).ToList());
            }
            else if (parts is ["repos", var o, var r, "releases", "tags", var tag] && Repo(o, r) is { } repoDir
                     && Child(repoDir, tag) is { } tagDir)
                Json(response, 200, Release(repoDir, tagDir));
            else if (parts is [var o2, var r2, "releases", "download", var t2, var name] && Repo(o2, r2) is { } d2
                     && Child(d2, t2) is { } td && td.GetFiles().FirstOrDefault(f => Same(f.Name, name)) is { } file)
            {
                // Unlike github.com, which answers a release download with a redirect to a storage
                // host, the file is streamed here directly.
                response.ContentType = "application/octet-stream";
                response.ContentLength64 = file.Length;
                response.AddHeader("Last-Modified", file.LastWriteTimeUtc.ToString("R"));
                if (context.Request.HttpMethod != "HEAD")
                    using (var stream = file.OpenRead()) stream.CopyTo(response.OutputStream);
            }
            else
                Json(response, 404, new { message = "Not Found" });
        }
        catch (Exception e) when (e is IOException or HttpListenerException)
        {
            // The client went away.
        }
        finally
        {
            try { response.Close(); } catch (Exception e) when (e is IOException or HttpListenerException or ObjectDisposedException) { }
        }
    }

    private DirectoryInfo? Repo(string owner, string repo)
        => Child(new DirectoryInfo(Root), owner) is { } o ? Child(o, repo) : null;

    private static DirectoryInfo? Child(DirectoryInfo parent, string name)
        => parent.Exists ? parent.GetDirectories().FirstOrDefault(d => Same(d.Name, name)) : null;

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>The tags, newest first: compared by their numbers (v1.10 after v1.9), then by text.</summary>
    private static IEnumerable<DirectoryInfo> Tags(DirectoryInfo repo)
        => repo.GetDirectories()
            .OrderByDescending(d => Numbers().Replace(d.Name, m => m.Value.PadLeft(20, '0')), StringComparer.Ordinal);

    [GeneratedRegex(@"\d+")]
    private static partial Regex Numbers();

    /// <summary>One release in the shape of GitHub's releases API.</summary>
    private object Release(DirectoryInfo repo, DirectoryInfo tag)
    {
        var files = tag.GetFiles().OrderBy(f => f.Name, StringComparer.Ordinal).ToList();
        var countsFile = Path.Combine(repo.FullName, tag.Name + ".downloads.json");
        var counts = File.Exists(countsFile)
            ? JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(countsFile)) ?? new()
            : new Dictionary<string, long>();
        var (owner, name) = (repo.Parent!.Name, repo.Name);
        var published = files.Count > 0 ? files.Max(f => f.LastWriteTimeUtc) : tag.LastWriteTimeUtc;
        // Only a subset of GitHub's release fields: id, prerelease and the asset ids are absent,
        // and draft is always false.
        return new
        {
            tag_name = tag.Name,
            name = tag.Name,
            draft = false,
            published_at = published.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            html_url = $"{BaseUrl}/{owner}/{name}/releases/tag/{Uri.EscapeDataString(tag.Name)}",
            author = new { login = owner },
            assets = files.Select(f => new
            {
                name = f.Name,
                size = f.Length,
                browser_download_url = $"{BaseUrl}/{owner}/{name}/releases/download/{Uri.EscapeDataString(tag.Name)}/{Uri.EscapeDataString(f.Name)}",
                download_count = counts.GetValueOrDefault(f.Name),
            }),
        };
    }

    private static void Json(HttpListenerResponse response, int status, object body)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
    }

    public async ValueTask DisposeAsync()
    {
        _listener.Stop();
        _listener.Close();
        await _serving;
    }
}
