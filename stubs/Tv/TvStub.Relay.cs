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
        if (Relay && DeveloperIp == "127.0.0.1") ListenSdb(TvStoreRelayPort, peerAs: "127.0.0.1");
        return Task.CompletedTask;
    }
}
