namespace Apps2Samsung.TvStore;

/// <summary>TV-Store's log could not be fetched: it is not open on the TV (the message names the reason).</summary>
public sealed class TvStoreLogUnavailableException : Exception
{
    public TvStoreLogUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>Saves TV-Store's log (GET /log.txt on the TV's port 8077).</summary>
public static class TvStoreLog
{
    public static string UrlFor(string ip) => $"http://{ip}:{TvStoreClient.Port}/log.txt";

    /// <summary>Saves the log as tvstore_&lt;ip&gt;_&lt;yyyyMMdd-HHmmss&gt;.log in the folder; returns its full path.</summary>
    /// <exception cref="TvStoreLogUnavailableException">TV-Store does not answer.</exception>
    public static Task<string> SaveAsync(string ip, string directory, CancellationToken ct)
        => SaveToFileAsync(ip, Path.Combine(directory, $"tvstore_{ip}_{DateTime.Now:yyyyMMdd-HHmmss}.log"), ct);

    /// <summary>Saves the log to the file; returns its full path.</summary>
    /// <exception cref="TvStoreLogUnavailableException">TV-Store does not answer.</exception>
    public static async Task<string> SaveToFileAsync(string ip, string path, CancellationToken ct)
    {
        byte[] log;
        using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
        {
            try
            {
                using var response = await http.GetAsync(UrlFor(ip), ct);
                if (!response.IsSuccessStatusCode)
                    throw new TvStoreLogUnavailableException($"TV-Store on {ip} did not give its log (HTTP {(int)response.StatusCode}).");
                log = await response.Content.ReadAsByteArrayAsync(ct);
            }
            catch (Exception e) when (e is HttpRequestException || (e is OperationCanceledException && !ct.IsCancellationRequested))
            {
                // Nothing is written then, so no empty log file is left behind.
                throw new TvStoreLogUnavailableException(
                    $"TV-Store is not open on {ip}: nothing answers on port {TvStoreClient.Port} ({(e is HttpRequestException ? e.Message : "no answer in time")}). " +
                    $"Open TV-Store on the TV, or run apps2samsung-cli tvstore --tv {ip}, then try again.", e);
            }
        }
        var full = Path.GetFullPath(path);
        await File.WriteAllBytesAsync(full, log, ct);
        return full;
    }
}
