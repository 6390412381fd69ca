namespace Apps2Samsung.Stubs.Tv;

/// <summary>TEMPORARY, until issue 3's sdbd (TvStub.Sdb.cs) lands: delete this file at that merge.</summary>
public sealed partial class TvStub
{
    public Task ServeSdbAsync(Stream stream, string peerIp, CancellationToken ct) => Task.CompletedTask;
}
