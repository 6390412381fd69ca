using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Apps2Samsung.Models;
using Apps2Samsung.Sdb;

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
    /// <summary>Samsung's TV REST API.</summary>
    internal const int RestPort = 8001;

    /// <summary>
    /// The wait for one address the user named (`tv IP`) or one TV already found: longer than a
    /// scan's, since a TV on Wi-Fi can be slow to answer and nothing else waits on it.
    /// </summary>
    internal static readonly TimeSpan SingleProbeTimeout = TimeSpan.FromSeconds(2);

    /// <summary>Parts of adapter names and descriptions that mark VPNs, tunnels, containers, bridges and VMs.</summary>
    private static readonly string[] VirtualMarks =
    [
        "vpn", "tun", "tap", "ppp", "wg", "tailscale", "zerotier", "docker", "podman", "veth", "cni", "flannel",
        "br-", "bridge", "virbr", "lxcbr", "lxdbr", "vmnet", "vbox", "virtualbox", "vmware", "hyper-v", "vethernet",
        "wsl", "virtual",
    ];

    private readonly HttpClient _http;
    private readonly TimeSpan _probeTimeout;
    private readonly Func<string> _userCustomIp;
    private readonly int _parallelProbes;
    private readonly Action<string> _log;

    /// <summary>
    /// <paramref name="http"/> reads the TVs a scan finds; <paramref name="probeTimeout"/> is a scan's
    /// wait per address; <paramref name="userCustomIp"/> is read on every call, so a value saved
    /// later is seen.
    /// </summary>
    public NetworkService(HttpClient? http, TimeSpan? probeTimeout, Func<string> userCustomIp, int parallelProbes, Action<string>? log)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        _probeTimeout = probeTimeout ?? TimeSpan.FromMilliseconds(800);
        _userCustomIp = userCustomIp;
        _parallelProbes = parallelProbes;
        _log = log ?? (_ => { });
    }

    public bool LastScanBlockedByOs { get; private set; }

    internal HttpClient Http => _http;

    internal Action<string> Log => _log;

    /// <summary>The custom IP when it is an IPv4 address, else null.</summary>
    internal string? CustomIp
    {
        get
        {
            var value = _userCustomIp()?.Trim();
            return value?.Split('.').Length == 4 && IPAddress.TryParse(value, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork
                ? ip.ToString()
                : null;
        }
    }

    public string? GetLocalIPAddress()
    {
        if (CustomIp is { } custom) return custom;
        // The adapter that holds the default route is the one facing the LAN; a VPN holding it
        // counts only when no real adapter has a gateway.
        var routed = Adapters(includeLoopback: false, includeVirtual: true)
            .Where(a => a.Adapter.GetIPProperties().GatewayAddresses.Any(g =>
                g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)))
            .OrderBy(a => a.Virtual)
            .FirstOrDefault();
        return routed.Adapter is null ? null : IPv4Of(routed.Adapter).FirstOrDefault()?.ToString();
    }

    public IEnumerable<IPAddress> GetRelevantLocalIPs(bool includeLoopback) => LocalIPs(includeLoopback, includeVirtual: false);

    /// <summary>The IPv4 addresses of the adapters that are up; virtual ones only when asked.</summary>
    internal IEnumerable<IPAddress> LocalIPs(bool includeLoopback, bool includeVirtual)
        => Adapters(includeLoopback, includeVirtual).SelectMany(a => IPv4Of(a.Adapter)).Distinct().ToList();

    public async Task<NetworkDevice?> ValidateManualTizenAddress(string ip, CancellationToken ct)
    {
        if (!IPAddress.TryParse(ip.Trim(), out var address) || address.AddressFamily != AddressFamily.InterNetwork) return null;
        var rest = ProbeAsync(address, RestPort, SingleProbeTimeout, ct);
        var debug = ProbeAsync(address, SdbEndpoint.DirectPort, SingleProbeTimeout, ct);
        var (restOpen, debugOpen) = ((await rest).Open, (await debug).Open);
        _log($"{address}: port {RestPort} {(restOpen ? "answers" : "silent")}, port {SdbEndpoint.DirectPort} {(debugOpen ? "answers" : "silent")}");
        return restOpen || debugOpen ? new NetworkDevice { IpAddress = address.ToString(), DebugPortOpen = debugOpen } : null;
    }

    /// <summary>
    /// The first three numbers of each /24 a scan covers: the custom IP's alone when one is set,
    /// else each relevant adapter's.
    /// </summary>
    internal IReadOnlyList<string> ScanSubnets(bool includeVirtual)
    {
        IEnumerable<IPAddress> from = CustomIp is { } custom
            ? [IPAddress.Parse(custom)]
            : LocalIPs(includeLoopback: false, includeVirtual);
        return from.Select(ip => string.Join('.', ip.GetAddressBytes().Take(3)) + ".").Distinct().ToList();
    }

    /// <summary>
    /// Every host of the scanned subnets that answers on <paramref name="port"/>, probed
    /// `parallelProbes` at a time; sets <see cref="LastScanBlockedByOs"/>.
    /// </summary>
    internal async Task<IReadOnlyList<string>> ProbeSubnetsAsync(int port, bool includeVirtual, CancellationToken ct)
    {
        var subnets = ScanSubnets(includeVirtual);
        var hosts = subnets
            .SelectMany(prefix => Enumerable.Range(1, 254).Select(n => IPAddress.Parse(prefix + n)))
            .ToList();
        _log($"probing port {port} on {hosts.Count} addresses in {string.Join(", ", subnets.Select(p => p + "0/24"))}");
        var answered = new List<string>();
        var denied = 0;
        await Parallel.ForEachAsync(hosts, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, _parallelProbes), CancellationToken = ct },
            async (host, token) =>
            {
                var probe = await ProbeAsync(host, port, _probeTimeout, token);
                lock (answered)
                {
                    if (probe.Open) answered.Add(host.ToString());
                    else if (probe.Error == SocketError.AccessDenied) denied++;
                }
            });
        // A firewall or the OS's local-network permission refuses every connect before it leaves.
        LastScanBlockedByOs = hosts.Count > 0 && denied == hosts.Count;
        return answered;
    }

    /// <summary>A TCP connect to <paramref name="port"/>, closed at once; the error says why it failed.</summary>
    internal static async Task<(bool Open, SocketError Error)> ProbeAsync(IPAddress ip, int port, TimeSpan timeout, CancellationToken ct)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(timeout);
        try
        {
            await socket.ConnectAsync(ip, port, wait.Token);
            return (true, SocketError.Success);
        }
        catch (SocketException e) { return (false, e.SocketErrorCode); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return (false, SocketError.TimedOut); }
    }

    private static IEnumerable<(NetworkInterface Adapter, bool Virtual)> Adapters(bool includeLoopback, bool includeVirtual)
    {
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Linux reports "unknown" for adapters whose driver gives no state, loopback among them.
            if (adapter.OperationalStatus is not (OperationalStatus.Up or OperationalStatus.Unknown)) continue;
            var loopback = adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback;
            if (loopback && !includeLoopback) continue;
            var isVirtual = !loopback && IsVirtual(adapter);
            if (isVirtual && !includeVirtual) continue;
            yield return (adapter, isVirtual);
        }
    }

    private static bool IsVirtual(NetworkInterface adapter)
    {
        if (adapter.NetworkInterfaceType is NetworkInterfaceType.Tunnel or NetworkInterfaceType.Ppp) return true;
        var words = (adapter.Name + " " + adapter.Description).ToLowerInvariant();
        return VirtualMarks.Any(words.Contains);
    }

    private static IEnumerable<IPAddress> IPv4Of(NetworkInterface adapter)
        => adapter.GetIPProperties().UnicastAddresses
            .Select(u => u.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork);
}

/// <summary>Finds TVs on the network and reads what their REST API and ports tell.</summary>
public static class TizenDeveloperInfo
{
    /// <summary>For <see cref="ReadAsync"/>, which gets no network service.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>Every host of the scanned subnets whose REST API answers as a Samsung TV.</summary>
    public static async Task<IReadOnlyList<NetworkDevice>> ScanAsync(INetworkService network, CancellationToken ct, bool includeVirtual)
    {
        var service = network as NetworkService
            ?? throw new ArgumentException("a scan needs the NetworkService, which knows the subnets", nameof(network));
        var answered = await service.ProbeSubnetsAsync(NetworkService.RestPort, includeVirtual, ct);
        var devices = await Task.WhenAll(answered.Select(async ip =>
        {
            var device = new NetworkDevice { IpAddress = ip };
            // Something else on 8001 (not a TV's REST API) is no TV.
            if (!await ReadRestAsync(device, service.Http, service.Log, ct)) return null;
            await ProbePortsAsync(device, ct);
            return device;
        }));
        return devices.OfType<NetworkDevice>().ToList();
    }

    /// <summary>
    /// Fills <paramref name="device"/> from its REST API (left as it was when that does not answer),
    /// its debug port and, when the Host PC IP is 127.0.0.1, TV-Store's relay; returns it.
    /// </summary>
    public static async Task<NetworkDevice> ReadAsync(NetworkDevice device, CancellationToken ct)
    {
        await ReadRestAsync(device, Http, _ => { }, ct);
        await ProbePortsAsync(device, ct);
        return device;
    }

    /// <summary>GET /api/v2/; false when it does not answer with a TV's device record.</summary>
    private static async Task<bool> ReadRestAsync(NetworkDevice device, HttpClient http, Action<string> log, CancellationToken ct)
    {
        try
        {
            var text = await http.GetStringAsync($"http://{device.IpAddress}:{NetworkService.RestPort}/api/v2/", ct);
            using var json = JsonDocument.Parse(text);
            if (json.RootElement.ValueKind != JsonValueKind.Object
                || !json.RootElement.TryGetProperty("device", out var tv) || tv.ValueKind != JsonValueKind.Object)
                return false;
            string? Read(string name) => tv.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            device.DeviceName = Read("name") ?? string.Empty;
            device.ModelName = Read("modelName") ?? string.Empty;
            device.DeveloperMode = Read("developerMode");
            device.DeveloperIP = Read("developerIP");
            device.MacAddress = Read("wifiMac") ?? string.Empty;
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            log($"{device.IpAddress}: the REST API did not answer as a TV: {e.Message}");
            return false;
        }
    }

    private static async Task ProbePortsAsync(NetworkDevice device, CancellationToken ct)
    {
        var ip = IPAddress.Parse(device.IpAddress);
        device.DebugPortOpen = (await NetworkService.ProbeAsync(ip, SdbEndpoint.DirectPort, NetworkService.SingleProbeTimeout, ct)).Open;
        device.RelayError = null;
        // Host PC IP 127.0.0.1: installs reach sdbd only through TV-Store's relay on the TV.
        if (device.DeveloperIP?.Trim() != "127.0.0.1") return;
        var port = SdbEndpoint.RelayPort(device.IpAddress);
        var relay = await NetworkService.ProbeAsync(ip, port, NetworkService.SingleProbeTimeout, ct);
        if (!relay.Open)
            device.RelayError = relay.Error == SocketError.TimedOut
                ? $"no answer on port {port}"
                : new SocketException((int)relay.Error).Message;
    }
}
