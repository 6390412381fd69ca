using System.Net;
using System.Net.Sockets;

namespace Apps2Samsung.Stubs.Tv;

/// <summary>
/// Stands in for TV-Store's relay on the TV, port 26201 (its "Connect from Apps2Samsung" setting,
/// `--relay on|off`): each connection is handed to the TV's sdbd as one from 127.0.0.1, the Host PC
/// IP a TV set to use the relay has.
/// </summary>
public sealed partial class TvStub
{
    private const int TvStoreRelayPort = 26201;

    /// <summary>The relay on 26201, when it is on at start and the TV's Host PC IP is 127.0.0.1 (the
    /// only setting it serves).</summary>
    private Task StartRelayAsync()
    {
        if (!Relay || DeveloperIp != "127.0.0.1") return Task.CompletedTask;
        var listener = new TcpListener(IPAddress.Parse(Ip), TvStoreRelayPort);
        listener.Start();
        var stop = new CancellationTokenSource();
        var loop = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(stop.Token); }
                catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { return; }
                _ = RelayAsync(client, stop.Token);
            }
        });
        _running.Add(new RelayListener(listener, stop, loop));
        return Task.CompletedTask;
    }

    private async Task RelayAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            Note("relay connection");
            try { await ServeSdbAsync(client.GetStream(), "127.0.0.1", ct); }
            catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
        }
    }
}

/// <summary>Stops the relay's listener and waits for its accept loop.</summary>
file sealed class RelayListener(TcpListener listener, CancellationTokenSource stop, Task loop) : IAsyncDisposable
{
    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        listener.Stop();
        await loop;
        stop.Dispose();
    }
}
