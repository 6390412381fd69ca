using TizenSdb.SdbClient;

namespace Apps2Samsung.Sdb;

/// <summary>What a command on the TV gave: a TV's failed[...] line or a lost connection is non-zero.</summary>
public sealed record SdbCommandResult(int ExitCode, string Output, string? Error);

/// <summary>
/// Talks to each TV's sdbd directly, with no sdb program and no server: one connection per TV
/// address, kept for the engine's life, with a stream per command. Commands run one at a time.
/// </summary>
public sealed class InProcessSdbEngine : IAsyncDisposable
{
    private readonly Dictionary<string, SdbTcpDevice> _devices = new();
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Called once when a TV drops the connection at CNXN: another sdb server holds it.</summary>
    public static Action? ClearCompetingSdbServer { get; set; }

    /// <summary>The address every connection leaves from (the TV's sdbd talks only to its Host PC IP).</summary>
    public string? LocalIp { get; set; }

    /// <summary>Runs a shell command on the TV and returns what it printed; a connection error is ExitCode -1 with Error.</summary>
    public async Task<SdbCommandResult> ShellAsync(string ip, string command, CancellationToken ct = default)
    {
        try
        {
            var output = await UseAsync(ip, device => device.RunAsync("shell:" + command, ct), ct);
            return new SdbCommandResult(output.Contains("failed[", StringComparison.OrdinalIgnoreCase) ? 1 : 0, output, null);
        }
        catch (InvalidOperationException e)
        {
            return new SdbCommandResult(-1, string.Empty, e.Message);
        }
    }

    /// <summary>Copies a file to the TV over sync:.</summary>
    /// <exception cref="InvalidOperationException">the TV cannot be reached or refused the file.</exception>
    public Task PushAsync(string ip, string localPath, string remotePath, CancellationToken ct = default)
        => UseAsync(ip, async device =>
        {
            await device.PushAsync(localPath, remotePath, ct);
            return true;
        }, ct);

    /// <summary>The capability: service's key:value lines.</summary>
    /// <exception cref="InvalidOperationException">the TV cannot be reached.</exception>
    public async Task<IReadOnlyDictionary<string, string>> CapabilityAsync(string ip, CancellationToken ct = default)
    {
        var text = await UseAsync(ip, device => device.RunAsync("capability:", ct), ct);
        return text.Split('\n')
            .Select(line => line.Trim().Split(':', 2))
            .Where(pair => pair.Length == 2)
            .GroupBy(pair => pair[0])
            .ToDictionary(g => g.Key, g => g.First()[1]);
    }

    /// <summary>The `0 vd_applist` text.</summary>
    /// <exception cref="InvalidOperationException">the TV cannot be reached.</exception>
    public async Task<string> AppsAsync(string ip)
    {
        var result = await ShellAsync(ip, "0 vd_applist");
        return result.ExitCode == -1 ? throw new InvalidOperationException(result.Error) : result.Output;
    }

    public Task<SdbCommandResult> LaunchAsync(string ip, string appId) => ShellAsync(ip, "0 was_execute " + appId);

    public Task<SdbCommandResult> UninstallAsync(string ip, string appId) => ShellAsync(ip, "0 vd_appuninstall " + appId);

    public async ValueTask DisposeAsync()
    {
        foreach (var device in _devices.Values) await device.DisposeAsync();
        _devices.Clear();
    }

    /// <summary>Runs <paramref name="work"/> on the TV's connection, made first when there is none.</summary>
    /// <exception cref="InvalidOperationException">the connection could not be made or broke (the next call connects again).</exception>
    private async Task<T> UseAsync<T>(string ip, Func<SdbTcpDevice, Task<T>> work, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (!_devices.TryGetValue(ip, out var device)) _devices[ip] = device = await ConnectAsync(ip, ct);
            try
            {
                return await work(device);
            }
            catch (Exception e) when (e is IOException or TimeoutException or InvalidDataException or OperationCanceledException)
            {
                // The connection is gone or out of step.
                _devices.Remove(ip);
                await device.DisposeAsync();
                if (e is OperationCanceledException) throw;
                throw new InvalidOperationException($"The SDB connection to {ip} failed: {e.Message}", e);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Directly on 26101; else through TV-Store's relay when it answers; else once more after clearing a competing sdb server.</summary>
    private async Task<SdbTcpDevice> ConnectAsync(string ip, CancellationToken ct)
    {
        SdbConnectionException direct;
        try { return await SdbTcpDevice.ConnectAsync(ip, SdbEndpoint.DirectPort, LocalIp, ct); }
        catch (SdbConnectionException e) { direct = e; }

        var relayPort = SdbEndpoint.RelayPort(ip);
        try { return await SdbTcpDevice.ConnectAsync(ip, relayPort, LocalIp, ct); }
        catch (SdbConnectionException relay) when (relay.Answered)
        {
            throw new InvalidOperationException($"The TV at {ip} answered on TV-Store's relay (port {relayPort}) but SDB through it failed: {relay.Message}", relay);
        }
        catch (SdbConnectionException) { }

        if (direct.Closed && ClearCompetingSdbServer is { } clear)
        {
            clear();
            try { return await SdbTcpDevice.ConnectAsync(ip, SdbEndpoint.DirectPort, LocalIp, ct); }
            catch (SdbConnectionException e) { direct = e; }
        }
        throw new InvalidOperationException(direct switch
        {
            { Answered: false } => $"The TV at {ip} does not answer on the debug port {SdbEndpoint.DirectPort} ({direct.Message}). Is it on, with Developer Mode on?",
            { Closed: true } => $"The TV at {ip} closed the SDB connection: its Developer Mode must name this machine ({LocalIp ?? "this computer's address"}) as Host PC IP, then the TV must be restarted.",
            _ => $"The TV at {ip} did not set up the SDB connection: {direct.Message}",
        }, direct);
    }
}

/// <summary>The TV's SDB ports.</summary>
public static class SdbEndpoint
{
    /// <summary>sdbd on the TV.</summary>
    public const int DirectPort = 26101;

    /// <summary>TV-Store's relay to the TV's sdbd, for a TV whose Host PC IP is 127.0.0.1.</summary>
    public static int RelayPort(string ip) => 26201;
}
