using System.Net;
using Apps2Samsung.Models;

namespace Apps2Samsung.Services;

public interface INetworkService
{
    string? GetLocalIPAddress();
    IEnumerable<IPAddress> GetRelevantLocalIPs(bool includeLoopback);
    bool LastScanBlockedByOs { get; }
    Task<NetworkDevice?> ValidateManualTizenAddress(string ip, CancellationToken ct);
}

/// <summary>This machine's addresses, and probes of a TV's ports.</summary>
public sealed class NetworkService : INetworkService
{
    private const string Issue = "Finding and checking TVs: `scan` and `tv <ip>`";
    private readonly HttpClient _http;
    private readonly TimeSpan _probeTimeout;
    private readonly Func<string> _userCustomIp;
    private readonly int _parallelProbes;
    private readonly Action<string> _log;

    public NetworkService(HttpClient? http, TimeSpan? probeTimeout, Func<string> userCustomIp, int parallelProbes, Action<string>? log)
    {
        _http = http ?? new HttpClient();
        _probeTimeout = probeTimeout ?? TimeSpan.FromMilliseconds(800);
        _userCustomIp = userCustomIp;
        _parallelProbes = parallelProbes;
        _log = log ?? (_ => { });
    }

    public bool LastScanBlockedByOs { get; private set; }

    public string? GetLocalIPAddress() => throw new NotImplementedException(Issue);

    public IEnumerable<IPAddress> GetRelevantLocalIPs(bool includeLoopback) => throw new NotImplementedException(Issue);

    public Task<NetworkDevice?> ValidateManualTizenAddress(string ip, CancellationToken ct) => throw new NotImplementedException(Issue);
}

public static class TizenDeveloperInfo
{
    public static Task<IReadOnlyList<NetworkDevice>> ScanAsync(INetworkService network, CancellationToken ct, bool includeVirtual)
        => throw new NotImplementedException("Finding and checking TVs: `scan` and `tv <ip>`");

    public static Task<NetworkDevice> ReadAsync(NetworkDevice device, CancellationToken ct)
        => throw new NotImplementedException("Finding and checking TVs: `scan` and `tv <ip>`");
}
